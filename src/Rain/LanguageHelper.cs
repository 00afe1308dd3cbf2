using System.Drawing;
using System.Globalization;
using RainData.Properties;

namespace Rain
{
    /// <summary>
    /// Texts and pictures by key in a language of its own (SetLanguage); until one is set it follows
    /// ResourcesManager. A plain object, so pool threads may call it.
    /// </summary>
    public class LanguageHelper
    {
        public class Language
        {
            internal Language(CultureInfo culture) { Culture = culture; }
            internal CultureInfo Culture { get; }
            public string CultureName => Culture.Name;
        }

        private Language selected;

        public Language SelectedLanguage => selected ?? new Language(ResourcesManager.CurrentCulture);

        public void SetLanguage(string cultureName)
        {
            selected = new Language(CultureInfo.GetCultureInfo(cultureName));
        }

        /// <summary>The text of key in the selected language, or with inSelectedLanguage false in the neutral one.</summary>
        public string GetMsgLableValue(string key, bool inSelectedLanguage = true)
        {
            return Resources.ResourceManager.GetString(key, inSelectedLanguage ? SelectedLanguage.Culture : CultureInfo.InvariantCulture);
        }

        /// <summary>The picture of key in the selected language, or with inSelectedLanguage false in the neutral one.</summary>
        public Bitmap GetMsgLableBitmap(string key, bool inSelectedLanguage)
        {
            return (Bitmap)Resources.ResourceManager.GetObject(key, inSelectedLanguage ? SelectedLanguage.Culture : CultureInfo.InvariantCulture);
        }
    }
}
