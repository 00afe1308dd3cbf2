using Newtonsoft.Json.Linq;

namespace Rain.Data
{
    /// <summary>
    /// An answer envelope with a "data" member, read as JSON.
    /// </summary>
    public class RainDataRet : RainRet
    {
        public JToken Data { get; set; }
    }
}
