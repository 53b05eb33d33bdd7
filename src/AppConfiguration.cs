using PdfFiller.LicenseSystem;

namespace PdfFiller
{
    /// <summary>
    /// Licensing settings that App.OnStartup gathers from the command line and config.json before it
    /// builds the gate. Unset values are those of LicenseConfiguration.CreateDefault().
    /// </summary>
    public sealed class AppConfiguration
    {
        private AppConfiguration()
        {
            var defaults = LicenseConfiguration.CreateDefault();
            ProductId = defaults.ProductSlug;
            LicenseEndpoint = defaults.ApiBase;
        }

        public static AppConfiguration Current { get; } = new AppConfiguration();

        public string ProductId { get; }

        public string LicenseEndpoint { get; set; }

        public bool CloseRegistrationOnUninstall { get; set; }
    }
}
