using System;
using System.Configuration;

namespace Rain.Conf
{
    /// <summary>
    /// Settings from the appSettings of EvdeTix.exe.config (src/App.config).
    /// </summary>
    public static class Config
    {
        public enum LogLevel { ALL, TRACE, DEBUG, INFO, WARN, ERROR, FATAL, ONLYDEBUG }

        /// <summary>0 = the main server, 1 = the second server that callers switch to when the main one fails.</summary>
        public static int SERVER_INDEX = Convert.ToInt32(ConfigurationManager.AppSettings["SERVER_INDEX"]);
        public static bool USEIEPROXY = Convert.ToBoolean(ConfigurationManager.AppSettings["USEIEPROXY"]);
        public static readonly bool USELOCALHOST4SOCKETBETWEENPROCS = Convert.ToBoolean(ConfigurationManager.AppSettings["USELOCALHOST4SOCKETBETWEENPROCS"]);
        public static readonly bool IS_DEBUG = Convert.ToBoolean(ConfigurationManager.AppSettings["IS_DEBUG"]);
        public static readonly bool SAVEFILEFORDEBUGLOG = Convert.ToBoolean(ConfigurationManager.AppSettings["SAVEFILEFORDEBUGLOG"]);
        public static readonly string BUCKET = ConfigurationManager.AppSettings["BUCKET"];
        public static readonly string QINIU_BUCKET_URL = ConfigurationManager.AppSettings["QINIU_BUCKET_URL"];

        /// <summary>HTTP base URL of the server that SERVER_INDEX picks.</summary>
        public static string SERVER_HOST => ConfigurationManager.AppSettings["SERVER_HOST_" + SERVER_INDEX];

        /// <summary>WebSocket URL of the server that SERVER_INDEX picks.</summary>
        public static string WS_HOST => ConfigurationManager.AppSettings["WS_HOST_" + SERVER_INDEX];
    }
}
