/*
 * Provides the add-in's server and file helpers: JSON GET, POST and PUT calls, file download,
 * image loading, server time, temporary directories and image upload to Qiniu storage. Most
 * network calls first check RainMessager.IsBluetooth. When it is false, they go out over HTTP: the
 * string-based GetResponse builds an HttpWebRequest against Config.SERVER_HOST, and the
 * HttpWebRequest overload sends it and retries. When it is true, the request is wrapped in an
 * anonymous object and relayed through RainMessager, and the reply JSON is unpacked here. Static
 * fields cache an upload token and when it was obtained. GetResponse may rewrite
 * Config.SERVER_INDEX and Config.USEIEPROXY, which then shape later calls, including DownloadData
 * and PutFileWithoutKey.
 */
using HidSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RainUtils;
using Rain;
using Rain.Conf;
using Rain.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EvdeTix
{
    internal class Utils
    {
        /// <summary>
        /// Cached upload token from GetRainToken. Null or whitespace forces a new request, and
        /// every failed renewal resets it to null.
        /// </summary>
        private static String _token = null;
        /// <summary>
        /// Time the cached token was obtained. GetRainToken compares it with now, and a null _token
        /// forces renewal on the first call whatever this holds.
        /// </summary>
        private static DateTime _startTime = new DateTime(2016, 1, 1);
        private static DateTime s_tokenTimeStamp = DateTime.MinValue;
        private static String bucket;

        /// <summary>
        /// POSTs jsonObj to url_sub. On the direct path url_sub is appended to Config.SERVER_HOST
        /// and the retry arguments are honoured. The relayed path does not use retryTimes or
        /// sleepBeforeRetry.
        /// </summary>
        public static CallRet PostJSON(string url_sub, object jsonObj, int timeout = 100000, int retryTimes = 0,
           int sleepBeforeRetry = 0)
        {
            string msgId = RainProtocol.NewMsgID().ToString();
            string strResult = string.Empty;
            // A bool switch: false sends over HTTP here, and default (true) relays the request
            // through RainMessager.
            switch (Globals.ThisAddIn.RainMessager.IsBluetooth)
            {
                case false:
                    return GetResponse(url_sub, "POST", Config.USEIEPROXY, true, jsonObj, timeout, retryTimes,
                        sleepBeforeRetry);
                default:
                    var reqObj = new
                    {
                        Msgid = msgId,
                        MsgType = "http",
                        Url = url_sub,
                        CmdType = "post",
                        JsonObj = jsonObj,
                        Timeout = timeout,
                        ContentType = "text/json"
                    };
                    CallRet result = new CallRet();
                    strResult = Globals.ThisAddIn.RainMessager.SendStringMessage(reqObj, null, null, null, false, 15000);
                    // A null or empty relayed reply becomes NotAcceptable with the text
                    // "NoContent" rather than an exception.
                    if (string.IsNullOrEmpty(strResult))
                        return new CallRet(HttpStatusCode.NotAcceptable, "NoContent");

                    // The reply is first populated into CallRet only to inspect StatusCode. A
                    // RequestTimeout result is returned exactly as populated.
                    JsonConvert.PopulateObject(strResult, result);
                    if (result.StatusCode != HttpStatusCode.RequestTimeout)
                    {
                        // Reparses the reply by its lowercase keys. A missing "statuscode"
                        // converts to 0. A non-empty "exception" gives a CallRet carrying an
                        // Exception with that message. Otherwise "data" is passed on as text, with
                        // objects and arrays rendered as JSON and a missing key as null.
                        JObject jObj = JObject.Parse(strResult);
                        int statusCode = Convert.ToInt32(jObj["statuscode"]);
                        var exceptionMsg = (string)jObj["exception"];
                        var data = jObj["data"]?.ToString();
                        if (!string.IsNullOrEmpty(exceptionMsg))
                            result = new CallRet((HttpStatusCode)statusCode, new Exception(exceptionMsg));
                        else
                        {
                            result = new CallRet((HttpStatusCode)statusCode, data);
                        }
                        return result;
                    }
                    return result;
            }
        }

        /// <summary>
        /// Same flow as PostJSON but uses GET with no body, a shorter default timeout, and a
        /// relayed message of type "getjson" with a Protocol field.
        /// </summary>
        public static CallRet GetJSON(String url_sub, int timeout = 15000, int retryTimes = 0, int sleepBeforeRetry = 0)
        {
            string msgId = RainProtocol.NewMsgID().ToString();
            string strResult = string.Empty;

            switch (Globals.ThisAddIn.RainMessager.IsBluetooth)
            {
                case false:
                    return GetResponse(url_sub, "GET", Config.USEIEPROXY, true, null, timeout, retryTimes,
                        sleepBeforeRetry);
                default:
                    var reqObj = new
                    {
                        MsgType = "getjson",
                        Msgid = msgId,
                        Protocol = "http",
                        Url = url_sub,
                        CmdType = "get",
                        Timeout = timeout,
                        ContentType = "text/json"
                    };
                    strResult = Globals.ThisAddIn.RainMessager.SendStringMessage(reqObj, null, null, null, false, 15000);
                    if (string.IsNullOrEmpty(strResult))
                        return new CallRet(HttpStatusCode.NotAcceptable, "NoContent");

                    CallRet result = new CallRet();
                    JsonConvert.PopulateObject(strResult, result);
                    // Same unpacking as in PostJSON: a RequestTimeout result is returned as
                    // populated, otherwise statuscode, exception and data are read from the reply.
                    if (result.StatusCode != HttpStatusCode.RequestTimeout)
                    {
                        JObject jObj = JObject.Parse(strResult);
                        int statusCode = Convert.ToInt32(jObj["statuscode"]);
                        var exceptionMsg = (string)jObj["exception"];
                        var data = jObj["data"]?.ToString();
                        if (!string.IsNullOrEmpty(exceptionMsg))
                            result = new CallRet((HttpStatusCode)statusCode, new Exception(exceptionMsg));
                        else
                        {
                            result = new CallRet((HttpStatusCode)statusCode, data);
                        }
                        return result;
                    }

                    return result;
            }
        }

        /// <summary>
        /// Builds and sends a direct request to Config.SERVER_HOST + url_sub. It recovers from two
        /// failure kinds by calling itself once with changed settings. Trust and send failures
        /// switch Config.SERVER_INDEX to 1. A connect failure through a proxy flips the proxy
        /// choice.
        /// </summary>
        private static CallRet GetResponse(String url_sub, String method, bool useIEProxy, bool usingConfigProxy,
            object jsonObj = null, int timeout = 100000, int retryTimes = 0, int sleepBeforeRetry = 0)
        {
            bool hasProxy = false;
            try
            {
                // Returns immediately without touching the network when RainMessager reports no
                // connectivity.
                if (!Globals.ThisAddIn.RainMessager.IsNetworkOK)
                {
                    return new CallRet(
                        HttpStatusCode.BadRequest
                        , RainData.Properties.Resources
                            .String_GENERAL_NETWORKNOTAVAILABLE);
                }

                HttpWebRequest httpWebRequest = WebRequest.Create(Config.SERVER_HOST + url_sub) as HttpWebRequest;

                httpWebRequest.Method = method;
                httpWebRequest.Timeout = timeout;
                httpWebRequest.ContentType = "text/json";

                // hasProxy records that the default proxy applies to this URI. When useIEProxy is
                // false, an empty WebProxy replaces it, so the request connects without a proxy.
                if (httpWebRequest.Proxy != null && !httpWebRequest.Proxy.IsBypassed(httpWebRequest.RequestUri))
                {
                    hasProxy = true;

                    if (!useIEProxy)
                        httpWebRequest.Proxy = new WebProxy();
                }

                if (jsonObj != null)
                {
                    // The body is sent as compact JSON, and the writer is disposed before
                    // GetResponse so the request stream is complete.
                    string body = JsonConvert.SerializeObject(jsonObj, Formatting.None, new JsonSerializerSettings { });

                    using (StreamWriter sw = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        sw.Write(body);
                        sw.Flush();
                        sw.Close();
                    }
                }

                var cRet = GetResponse(httpWebRequest, retryTimes, sleepBeforeRetry);

                // Whenever the send returns without throwing, the proxy choice that was used
                // becomes the stored setting for later calls.
                if (Config.USEIEPROXY != useIEProxy)
                    Config.USEIEPROXY = useIEProxy;

                return cRet;
            }
            catch (Exception e)
            {
                if (e is WebException)
                {
                    // Trust and send failures rethrown by the inner GetResponse get one more
                    // attempt with SERVER_INDEX set to 1. Once the index is 1, this branch no
                    // longer recurses.
                    if ((e as WebException).Status == WebExceptionStatus.TrustFailure ||
                        (e as WebException).Status == WebExceptionStatus.SendFailure)
                    {
                        if (Config.SERVER_INDEX != 1)
                        {
                            Config.SERVER_INDEX = 1;
                            return GetResponse(url_sub, method, useIEProxy, usingConfigProxy, jsonObj, timeout,
                                retryTimes, sleepBeforeRetry);
                        }
                    }
                }

                // Connect failures through a proxy retry once with the opposite useIEProxy and
                // with usingConfigProxy false, so the second attempt cannot flip again. For
                // example, if USEIEPROXY is true and the proxy is unreachable, the retry connects
                // without a proxy. If that succeeds, Config.USEIEPROXY becomes false.
                if (e is WebException && (e as WebException).Status == WebExceptionStatus.ConnectFailure)
                    if (hasProxy && usingConfigProxy)
                        return GetResponse(url_sub, method, !useIEProxy, false, jsonObj, timeout, retryTimes,
                            sleepBeforeRetry);
                // Every other failure, including a second failure in either recovery path, is
                // returned as BadRequest carrying the exception.
                return new CallRet(HttpStatusCode.BadRequest, e);
            }
        }

        /// <summary>
        /// PUTs to a full URL, which is not prefixed with SERVER_HOST, with an application/json
        /// content type. It has no relayed path and no proxy adjustment. Trust, send and connect
        /// failures rethrown by the inner GetResponse end here as BadRequest.
        /// </summary>
        public static CallRet PutJSON(String url, object jsonObj = null, int timeout = 100000, int retryTimes = 0,
            int sleepBeforeRetry = 0)
        {
            try
            {
                if (!Globals.ThisAddIn.RainMessager.IsNetworkOK)
                {
                    return new CallRet(
                        HttpStatusCode.BadRequest
                        , RainData.Properties.Resources
                            .String_GENERAL_NETWORKNOTAVAILABLE);
                }

                HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;

                httpWebRequest.Method = "PUT";
                httpWebRequest.Timeout = timeout;
                httpWebRequest.ContentType = "application/json";

                if (jsonObj != null)
                    using (StreamWriter sw = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        sw.Write(JsonConvert.SerializeObject(jsonObj, Formatting.None, new JsonSerializerSettings { }));
                        sw.Flush();
                        sw.Close();

                    }

                return GetResponse(httpWebRequest, retryTimes, sleepBeforeRetry);
            }
            catch (Exception e)
            {
                return new CallRet(HttpStatusCode.BadRequest, e);
            }
        }


        /// <summary>
        /// Sends the prepared request and retries by recursion, counting retryTimes down. For
        /// example, retryTimes 2 allows up to three attempts, with a sleep of sleepBeforeRetry
        /// milliseconds before each repeat.
        /// </summary>
        private static CallRet GetResponse(HttpWebRequest httpWebRequest, int retryTimes, int sleepBeforeRetry)
        {
            HttpWebResponse httpWebResponse = null;

            try
            {
                httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
            }
            catch (Exception e)
            {
                if (e is WebException)
                {
                    // These three failure kinds are rethrown rather than retried, so the
                    // string-based GetResponse can switch server or proxy instead.
                    if ((e as WebException).Status == WebExceptionStatus.TrustFailure ||
                        (e as WebException).Status == WebExceptionStatus.SendFailure ||
                        (e as WebException).Status == WebExceptionStatus.ConnectFailure)
                        throw e;
                }

                // Any other exception is retried while retries remain. Once they run out, it
                // becomes BadRequest carrying the exception.
                if (retryTimes <= 0)
                    return new CallRet(HttpStatusCode.BadRequest, e);

                if (sleepBeforeRetry > 0)
                    Thread.Sleep(sleepBeforeRetry);

                return GetResponse(httpWebRequest, retryTimes - 1, sleepBeforeRetry);
            }

            if (httpWebResponse != null)
            {
                var code = httpWebResponse.StatusCode;

                // A response with one of these status codes is retried while retries remain. Other
                // codes, or the last attempt, fall through and are read as the result.
                if (retryTimes > 0)
                {
                    switch (code)
                    {
                        case HttpStatusCode.RequestTimeout:
                        case HttpStatusCode.InternalServerError:
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.ServiceUnavailable:
                        case HttpStatusCode.GatewayTimeout:
                        case HttpStatusCode.NotFound:
                            if (sleepBeforeRetry > 0)
                                Thread.Sleep(sleepBeforeRetry);
                            return GetResponse(httpWebRequest, retryTimes - 1, sleepBeforeRetry);
                    }
                }

                //parse return stream
                using (StreamReader respSr = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    // The whole body is returned as text together with the response's status code,
                    // whatever that code is.
                    var result = respSr.ReadToEnd();

                    return new CallRet(code, result);
                }
            }
            else
                return new CallRet(HttpStatusCode.BadRequest, "No response is got.");
        }

        /// <summary>
        /// Returns the bytes at url, or null. On the direct path, null comes back when the network
        /// is down, url is null or empty, or the download throws, since every error is swallowed.
        /// On the relayed path, the bytes come from RainMessager.
        /// </summary>
        internal static byte[] DownloadData(string url)
        {
            byte[] arrByte = null;

            if (!Globals.ThisAddIn.RainMessager.IsBluetooth)
            {
                if (Globals.ThisAddIn.RainMessager.IsNetworkOK && !string.IsNullOrEmpty(url))
                    try
                    {
                        using (RainWebClient webClient = new RainWebClient())
                        {
                            // Applies the same proxy rule as GetResponse. It uses the stored
                            // Config.USEIEPROXY choice and never retries with the other setting.
                            if (webClient.Proxy != null && !webClient.Proxy.IsBypassed(new Uri(url)))
                                if (!Config.USEIEPROXY)
                                    webClient.Proxy = new WebProxy();

                            arrByte = webClient.DownloadData(url);
                        }
                    }
                    catch
                    {
                    }
            }
            else
            {
                var reqObj = new
                {
                    Msgid = RainProtocol.NewMsgID(),
                    MsgType = "http",
                    CmdType = "file",
                    Url = url
                };
                arrByte = Globals.ThisAddIn.RainMessager.SendByteMessage(reqObj, null, null, null, false);
                try
                {
                    // Relayed file replies carry a header of FILEHEADLENGTH bytes ahead of the file
                    // bytes. A reply no longer than the header is returned unchanged.
                    if (arrByte != null && arrByte.Length > BluetoothManager.FILEHEADLENGTH)
                        arrByte = new List<byte>(arrByte).GetRange(BluetoothManager.FILEHEADLENGTH, arrByte.Length - BluetoothManager.FILEHEADLENGTH).ToArray();
                }
                catch
                {
                }
            }

            return arrByte;
        }

        /// <summary>
        /// 根据路径获取ImageBrush
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static ImageSource PathtoImageSource(string path)
        {
            // A null or empty path yields null. A missing or unreadable file throws from the
            // FileStream constructor.
            if (string.IsNullOrEmpty(path))
                return null;

            MemoryStream ms = new MemoryStream();

            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            // SetLength grows the memory buffer to the file size so GetBuffer can be filled in
            // place. The position stays at 0, so Bitmap reads from the start. A single Read is
            // assumed to fill the buffer.
            ms.SetLength(fs.Length);
            fs.Read(ms.GetBuffer(), 0, (int)fs.Length);
            ms.Flush();
            fs.Close();

            return ImageUtils.BitmapToImageBrush(new Bitmap(ms)).ImageSource;
        }

        /// <summary>
        /// 根据Url获取图片的ImageBrush
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static ImageSource BitmapImageToImageSource(string url)
        {
            // Downloads by either path through DownloadData. No data gives null, while bytes that
            // are not an image make the Bitmap constructor throw.
            var arrByte = DownloadData(url);

            if (arrByte == null || arrByte.Length == 0)
                return null;

            return ImageUtils.BitmapToImageBrush(new Bitmap(new MemoryStream(arrByte))).ImageSource;
        }

        /// <summary>
        /// Takes the text after the last dot and does a case-sensitive substring test. "a.png" and
        /// "a.pngx" give true, while "a.PNG" and "noext" give false.
        /// </summary>
        public static bool ContainsPicExtension(string path)
        {
            if (!String.IsNullOrEmpty(path))
            {
                string[] ss = path.Split('.');

                if (ss != null && ss.Length > 1)
                {
                    string ext = ss[ss.Length - 1];

                    if (ext.Contains("png") || ext.Contains("jpg") || ext.Contains("jpeg"))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <returns></returns>
        public static long GetTimeStemp(System.DateTime dt)
        {
            // Timestamp is in seconds
            return (long)(dt - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }

        /// <summary>
        /// 获取服务器时间
        /// </summary>
        /// <returns></returns>
        public static DateTime GetServerDateTime()
        {
            // Expects a "Now" field in MM/dd/yyyy HH:mm:ss form. AssumeUniversal makes the parsed
            // value come back converted to local time. A failed call, a missing field or a bad
            // format all fall back to the local clock.
            var result = GetJSON("/api/now");
            DateTime date = DateTime.Now;

            if (result.OK)
            {
                try
                {
                    if (!DateTime.TryParseExact((string)JObject.Parse(result.Response)["Now"], "MM/dd/yyyy HH:mm:ss",
                         System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out date))
                    {
                        date = DateTime.Now;
                    }
                }
                catch
                {
                    date = DateTime.Now;
                }
            }

            return date;
        }

        /// <summary>
        /// 获取临时文件存放路径的目录
        /// </summary>
        /// <returns></returns>
        public static string GetTemporaryDirectory()
        {
            // GetTempPath ends with a directory separator, so plain concatenation with a new GUID
            // gives a fresh, uniquely named subdirectory.
            string tempDirectory = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString();
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }



        /// <summary>
        /// 删除文件夹
        /// </summary>
        /// <param name="path"></param>
        public static void DeleteDirectory(string path)
        {
            try
            {
                // Deletes recursively and swallows every error, such as a missing path or a locked
                // file.
                Directory.Delete(path, true);
            }
            catch
            {
            }
        }

        public static void initQiniu()
        {
            // Copies Config.BUCKET into the static field and initialises the Qiniu library's
            // configuration.
            bucket = Config.BUCKET;
            Qiniu.Conf.Config.Init();
        }

        /// <summary>
        /// Returns the cached token, or fetches a new one when it is empty, forceRenew is set, or
        /// more than 3300 seconds (3600 - 300) have passed since it was obtained. The requested
        /// lifetime is 3600 seconds, so this renews five minutes early. The method either returns a
        /// token or throws.
        /// </summary>
        public static String GetRainToken(Boolean forceRenew = false)
        {
            DateTime now = DateTime.Now;
            TimeSpan ts = now.Subtract(_startTime);

            // The non-short-circuit | evaluates all three conditions, which are side-effect free,
            // so it behaves like ||.
            if (String.IsNullOrWhiteSpace(_token) | forceRenew | ts.TotalSeconds > (3600 - 300))
            {
                var reqObj = new
                {
                    Bucket = Config.BUCKET,
                    Expire = 3600,
                    UserId = Globals.ThisAddIn.ActiveUser.UserID,
                    Auth = Globals.ThisAddIn.ActiveUser.Auth,
                    AppVer = "1.3",
                    Language = Rain.ResourcesManager.CurrentUsedCultureName,
                    Overwrite = "true"
                };
                CallRet result = PostJSON("/api/get_qiniu_token", reqObj);

                if (result.OK)
                {
                    try
                    {
                        JObject jObj = JObject.Parse(result.Response);
                        JToken jtkn = null;

                        // A reply without "Token" is read as a RainRet, and its Msg becomes the
                        // exception text after the cache is cleared.
                        if (jObj.TryGetValue("Token", out jtkn))
                        {
                            _token = jtkn.ToString();
                            _startTime = DateTime.Now;
                            return _token;
                        }
                        else
                        {
                            _token = null;
                            RainRet rRet = new RainRet();
                            JsonConvert.PopulateObject(result.Response, rRet);

                            throw new Exception(rRet.Msg);
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        _token = null;
                        throw new Exception(e.Message);
                    }
                }

                // A non-OK call clears the cache and throws the localized upload-failed message.
                _token = null;
                throw new Exception(RainData.Properties.Resources.String_UPLOAD_ERRORMSG_UPLOADFAILED);
            }

            return _token;
        }

        /// <summary>
        /// jcmd must hold "msgid", "uptoken" and "localfile". The return value differs by path. The
        /// direct path returns the storage key Qiniu assigned, or an empty string unless the status
        /// is OK. The relayed path returns RainMessager's raw reply, which UploadImage parses as
        /// JSON.
        /// </summary>
        public static string PutFileWithoutKey(JObject jcmd)
        {
            string msgid = (string)jcmd["msgid"];
            string uptoken = (string)jcmd["uptoken"];
            string localfile = (string)jcmd["localfile"];
            string result = string.Empty;

            if (!Globals.ThisAddIn.RainMessager.IsBluetooth)
            {
                Qiniu.IO.IOClient target = new Qiniu.IO.IOClient();
                Qiniu.IO.PutExtra extra = new Qiniu.IO.PutExtra();

                try
                {
                    // Matches the stored proxy choice: an empty WebProxy for a direct connection,
                    // otherwise the system default proxy.
                    if (!Config.USEIEPROXY)
                        target.Proxy = new WebProxy();
                    else
                        target.Proxy = WebRequest.DefaultWebProxy;
                }
                catch
                {
                }

                var ret = target.PutFileWithoutKey(uptoken, localfile, extra);

                if (ret.StatusCode == System.Net.HttpStatusCode.OK)
                    result = ret.key;
            }
            else
            {
                string fileName = System.IO.Path.GetFileName(localfile);
                // The whole file is read into memory and sent with its file name alongside the
                // command.
                byte[] b = ReadImg(localfile);
                result = Globals.ThisAddIn.RainMessager.SendStringMessage(jcmd.ToObject<object>(), msgid, fileName, b, true);
            }

            return result;
        }

        public static byte[] ReadImg(string file)
        {
            // Reads the entire file with one Read call. The int cast limits files to under 2 GB.
            FileStream fStrm = File.OpenRead(file);
            int fLen = (int)fStrm.Length;

            byte[] barrData = new byte[fLen];
            fStrm.Read(barrData, 0, fLen);
            fStrm.Close();

            return barrData;
        }

        /// <summary>
        /// 上传资源
        /// </summary>
        /// <param name="localfilepath"></param>
        /// <returns></returns>
        public static string UploadImage(string localfilepath)
        {
            string token = null;

            try
            {
                // Always forces a fresh token. A token failure returns null rather than an empty
                // string, while a thread abort still propagates.
                token = GetRainToken(forceRenew: true);
                s_tokenTimeStamp = DateTime.UtcNow;
            }
            catch (ThreadAbortException)
            {
                token = null;
                throw;
            }
            catch
            {
                token = null;
                return null;
            }

            // The anonymous object's lowercase names become the keys PutFileWithoutKey reads from
            // jcmd.
            var uploadObj = new { msgid = RainProtocol.NewMsgID().ToString(), uptoken = token, localfile = localfilepath };

            string strUrl = string.Empty;
            var r = PutFileWithoutKey(JObject.FromObject(uploadObj));

            // Builds the public URL from the key. A direct upload returning "abc" gives
            // Config.QINIU_BUCKET_URL + "abc". A relayed reply supplies the key in its "data"
            // field. An empty result, an empty "data" or an unparsable reply leave an empty
            // string.
            if (!string.IsNullOrEmpty(r))
            {
                if (Globals.ThisAddIn.RainMessager.IsBluetooth)
                {
                    try
                    {
                        JObject jObj = JObject.Parse(r);

                        if (!string.IsNullOrEmpty((string)jObj["data"]))
                            strUrl = Config.QINIU_BUCKET_URL + jObj["data"].ToString();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    strUrl = Config.QINIU_BUCKET_URL + r;
                }
            }

            return strUrl;
        }
    }
}
