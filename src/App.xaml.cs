using System.Windows;

namespace EvdeTix
{
    /// <summary>
    /// The program's hub: Globals.ThisAddIn returns it, and every part calls it.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
        }
    }
}
