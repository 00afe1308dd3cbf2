using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Rain.Data
{
    /// <summary>
    /// An answer envelope with a "data" member, read as JSON.
    /// </summary>
    public class RainDataRet : RainRet
    {
        public JToken Data { get; set; }

        /// <summary>
        /// Fills the envelope from a call's answer, then, when it reports success, this object's own
        /// fields from its data. False when the call, the envelope or the parse fails.
        /// </summary>
        protected bool Populate(CallRet ret)
        {
            if (ret.OK)
            {
                try
                {
                    JsonConvert.PopulateObject(ret.Response, this);
                    if (OK)
                    {
                        JsonConvert.PopulateObject(Data.ToString(), this);
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }
    }
}
