using System;
using System.Globalization;
using RainData.Properties;

namespace Rain
{
    /// <summary>
    /// The culture of the texts: the add-in sends its language and the program follows it.
    /// </summary>
    public class ResourcesManager
    {
        public static ResourcesManager CurResourcesManager { get; } = new ResourcesManager();

        /// <summary>Raised after ChangeCulture, with the new culture name, so the windows can reload their texts.</summary>
        public static event Action<string> CultureChanged;

        internal static CultureInfo CurrentCulture => Resources.Culture ?? CultureInfo.CurrentUICulture;

        public static string CurrentUsedCultureName => CurrentCulture.Name;

        /// <summary>Switches the texts to the culture named (e.g. "zh-CN", "en-US"); an unknown name throws.</summary>
        public static void ChangeCulture(string cultureName)
        {
            CultureInfo culture = CultureInfo.GetCultureInfo(cultureName);
            Resources.Culture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureChanged?.Invoke(culture.Name);
        }

        public string GetValueByKeyFromStaticResource(string key)
        {
            return Resources.ResourceManager.GetString(key, CurrentCulture);
        }
    }
}
