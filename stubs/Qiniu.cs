// Replacement for the Qiniu cloud-storage upload SDK (Qiniu.Conf, Qiniu.IO), which no package
// registry serves in the version the program was written for. It holds only the members
// EvdeTix.Utils calls: it posts a file as multipart form data (fields "token" and "file") to the
// upload host of the settings (appSettings UPLOAD_HOST) and returns the status and the "key" of
// the JSON answer.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Qiniu.Conf
{
    public static class Config
    {
        public static string UP_HOST = ConfigurationManager.AppSettings["UPLOAD_HOST"];

        /// <summary>
        /// Reads the upload host from the settings again.
        /// </summary>
        public static void Init()
        {
            ConfigurationManager.RefreshSection("appSettings");
            UP_HOST = ConfigurationManager.AppSettings["UPLOAD_HOST"];
        }
    }
}

namespace Qiniu.IO
{
    /// <summary>Upload options; the program uses the defaults.</summary>
    public class PutExtra
    {
    }

    public class PutRet
    {
        public HttpStatusCode StatusCode { get; set; }

        public string key { get; set; }
    }

    public class IOClient
    {
        public IWebProxy Proxy { get; set; } = WebRequest.DefaultWebProxy;

        /// <summary>
        /// Uploads the file under the token; the service chooses the key. Any failure comes back
        /// as a status with no key, never as an exception (the callers run on bare threads): an
        /// answer with an error status as that status, no answer (refused, timed out) or one that
        /// is not JSON as status 0.
        /// </summary>
        public PutRet PutFileWithoutKey(string upToken, string localFile, PutExtra extra)
        {
            try
            {
                string boundary = "----" + DateTime.Now.Ticks.ToString("x");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Qiniu.Conf.Config.UP_HOST);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Proxy = Proxy;

                using (Stream body = request.GetRequestStream())
                {
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"token\"\r\n\r\n" + upToken + "\r\n");
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(localFile)
                        + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    using (FileStream file = File.OpenRead(localFile))
                        file.CopyTo(body);
                    Write(body, "\r\n--" + boundary + "--\r\n");
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return new PutRet { StatusCode = response.StatusCode, key = (string)JObject.Parse(reader.ReadToEnd())["key"] };
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                return new PutRet { StatusCode = ((HttpWebResponse)e.Response).StatusCode };
            }
            catch (Exception)
            {
                return new PutRet();
            }
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
