using System.Configuration;

namespace EvdeTix.Pot
{
    /// <summary>
    /// 笔迹引擎的开关
    /// </summary>
    public static class PotHelper
    {
        /// <summary>
        /// appSettings POT_SUPPORTED ("true"/"false"); missing or unreadable means not supported.
        /// </summary>
        public static bool IsPotSupported
        {
            get
            {
                bool supported;
                return bool.TryParse(ConfigurationManager.AppSettings["POT_SUPPORTED"], out supported) && supported;
            }
        }
    }
}
