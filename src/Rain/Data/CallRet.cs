using System;
using System.Net;
using Newtonsoft.Json;

namespace Rain.Data
{
    /// <summary>
    /// The result of an HTTP call. Its JSON ("statuscode", "exception", "data") is what the add-in
    /// receives as datastring and what the phone relays back.
    /// </summary>
    public class CallRet
    {
        public CallRet()
        {
        }

        public CallRet(HttpStatusCode status, string response)
        {
            StatusCode = status;
            Response = response;
        }

        public CallRet(HttpStatusCode status, Exception e)
        {
            StatusCode = status;
            ExceptionMessage = e.Message;
        }

        [JsonProperty("statuscode")]
        public HttpStatusCode StatusCode { get; set; }

        [JsonProperty("exception")]
        public string ExceptionMessage { get; set; }

        [JsonProperty("data")]
        public string Response { get; set; }

        [JsonIgnore]
        public bool OK
        {
            get { return StatusCode == HttpStatusCode.OK && string.IsNullOrEmpty(ExceptionMessage); }
        }
    }
}
