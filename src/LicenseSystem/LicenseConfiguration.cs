/*
 * Supplies the settings that the license client, store and gate read: server address, product
 * identity, the folder names for local storage, and the timing for revalidation and offline use.
 * Because the constructor and every setter are private, instances come only from the two
 * CreateDefault factories. The three-argument overload starts from the defaults and replaces the
 * slug, the API base and the uninstall flag. CreateEndpoint turns a relative endpoint name into an
 * absolute URI under ApiBase.
 */
using System;

namespace PdfFiller.LicenseSystem
{
    public sealed class LicenseConfiguration
    {
        /// <summary>
        /// Error codes shared with LicenseMessages, which maps both to friendly text; NetworkError
        /// is the code LicenseResult.NetworkFailure always carries.
        /// </summary>
        public const string ServerSignatureInvalid = "server_signature_invalid";
        public const string NetworkError = "network";

        /// <summary>
        /// Private so that the factories are the only way to build a configuration.
        /// </summary>
        private LicenseConfiguration()
        {
        }

        public string ApiBase { get; private set; }

        public string ProductSlug { get; private set; }

        public string BuyUrl { get; private set; }

        public string RecoverKeyUrl { get; private set; }

        public string AppVersion { get; private set; }

        public string ResponseSigningSecret { get; private set; }

        public string CompanyName { get; private set; }

        public string ProductName { get; private set; }

        /// <summary>
        /// How long a cached validation counts as current before LicenseGate contacts the server
        /// again; the comparison there is strict.
        /// </summary>
        public TimeSpan RevalidationInterval { get; private set; }

        /// <summary>
        /// Measured from LastValidatedAtUtc, this is how long a cached license stays usable when
        /// the server cannot be reached; the boundary is inclusive.
        /// </summary>
        public TimeSpan OfflineGracePeriod { get; private set; }

        /// <summary>
        /// Set only by the three-argument overload; the plain defaults leave it false.
        /// </summary>
        public bool CloseRegistrationOnUninstall { get; private set; }

        public Uri CreateEndpoint(string endpointName)
        {
            Uri apiBase;
            // ApiBase is checked here on each call rather than when it is assigned, so a bad base
            // from the overload only surfaces when the first endpoint is built.
            if (!Uri.TryCreate(ApiBase, UriKind.Absolute, out apiBase) ||
               (apiBase.Scheme != Uri.UriSchemeHttps))
            {
                throw new InvalidOperationException("ZalriLor API base must be an HTTPS URL.");
            }

            // Trimming the leading slash keeps the base path under URI resolution: with a base
            // ending in /api/v1/, "/validate" would resolve to /validate at the host root, while
            // "validate" resolves to /api/v1/validate; the base's trailing slash is needed too, or
            // its last segment is replaced.
            return new Uri(apiBase, endpointName.TrimStart('/'));
        }

        /// <summary>
        /// With 7-day revalidation and 14-day grace, a license last validated 10 days ago is
        /// rechecked online but is still allowed if the server is unreachable.
        /// </summary>
        public static LicenseConfiguration CreateDefault()
        {
            return new LicenseConfiguration
            {
                ApiBase = "https://zalrilor.com/api/v1/",
                ProductSlug = "pdf-form-editor",
                BuyUrl = "https://zalrilor.com/product/pdf-form-editor",
                RecoverKeyUrl = "https://zalrilor.com/recover",
                AppVersion = "1.0",
                ResponseSigningSecret = "YOUR_RESPONSE_SIGNING_SECRET",
                CompanyName = "PDF Form Editor",
                ProductName = "PDF Form Editor",
                RevalidationInterval = TimeSpan.FromDays(7),
                OfflineGracePeriod = TimeSpan.FromDays(14)
            };
        }

        /// <summary>
        /// The defaults with the given product slug and API base, and the uninstall flag kept.
        /// </summary>
        public static LicenseConfiguration CreateDefault(string productSlug, string apiBase, bool closeRegistrationOnUninstall)
        {
            var configuration = CreateDefault();
            configuration.ProductSlug = productSlug;
            configuration.ApiBase = apiBase;
            configuration.CloseRegistrationOnUninstall = closeRegistrationOnUninstall;
            return configuration;
        }
    }
}
