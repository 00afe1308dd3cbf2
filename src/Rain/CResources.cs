using System;
using System.Drawing;
using System.IO;
using RainData.Properties;

namespace Rain
{
    /// <summary>
    /// The logo art of the start pad: the default one, or the custom one the add-in asks for
    /// ("customlogo"), read from back.png and whitelogo.png in the customlogo folder beside the program.
    /// </summary>
    public static class CResources
    {
        private static readonly string CustomDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "customlogo");

        public static Bitmap Back { get; private set; } = Resources.logo_back;
        public static Bitmap WhiteLogo { get; private set; } = Resources.logo_white;

        public static void SetDefault(bool useDefault)
        {
            Back = useDefault ? Resources.logo_back : Load("back.png") ?? Resources.logo_back;
            WhiteLogo = useDefault ? Resources.logo_white : Load("whitelogo.png") ?? Resources.logo_white;
        }

        private static Bitmap Load(string name)
        {
            string path = Path.Combine(CustomDir, name);
            // Read through a copy so the file is not kept locked.
            return File.Exists(path) ? new Bitmap(new MemoryStream(File.ReadAllBytes(path))) : null;
        }
    }
}
