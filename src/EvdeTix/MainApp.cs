/*
 * Starts the program by building the App, loading its markup and running its message loop.
 */
using System;

namespace EvdeTix
{
    public class MainApp
    {
        //入口程序
        [STAThread]
        public static void Main(string[] args)
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
