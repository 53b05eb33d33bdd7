using System.Globalization;
using System.Threading;
using PdfFiller.Properties;

namespace PdfFiller.Localization
{
    /// <summary>
    /// Applies the UI language saved in the user settings to the application.
    /// </summary>
    public static class AppLanguageManager
    {
        /// <summary>
        /// A blank saved language means the system's. Without force, nothing changes when the
        /// current UI language already matches.
        /// </summary>
        public static void ApplySavedLanguage(bool force = false)
        {
            string saved = Settings.Default.Language;
            CultureInfo culture = string.IsNullOrWhiteSpace(saved) ? CultureInfo.InstalledUICulture : new CultureInfo(saved);
            if (!force && Equals(CultureInfo.CurrentUICulture, culture))
                return;

            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
    }
}
