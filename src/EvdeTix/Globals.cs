/*
 * Gives static access to the running application as an App, or null otherwise.
 */
using System.Windows;

namespace EvdeTix
{
    /// <summary>
    /// 全局应用程序访问类
    /// </summary>
    internal static class Globals
    {
        internal static App ThisAddIn
        {
            get
            {
                return Application.Current as App;
            }
        }
    }
}
