using System.Net;

namespace Rain.Data
{
    /// <summary>
    /// The web client of the program's downloads.
    /// </summary>
    public class RainWebClient : WebClient
    {
    }
}
