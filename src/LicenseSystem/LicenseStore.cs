/*
 * Persists the LicenseInfo record as JSON encrypted with Windows DPAPI under the current-user
 * scope, in a file under local application data named from the company and product names. Save
 * serializes, protects with entropy derived from the product and overwrites the file; Load
 * reverses those steps. Load and Clear swallow every exception, so a missing, corrupt or
 * unreadable file counts as no license.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PdfFiller.LicenseSystem
{
    public sealed class LicenseStore
    {
        private readonly LicenseConfiguration _configuration;
        private readonly JavaScriptSerializer _serializer;

        public LicenseStore(LicenseConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _serializer = new JavaScriptSerializer();
        }

        /// <summary>
        /// The path is recomputed on each access from the configuration.
        /// </summary>
        public string LicenseFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    _configuration.CompanyName,
                    _configuration.ProductName,
                    "license.dat");
            }
        }

        public LicenseInfo Load()
        {
            try
            {
                if (!File.Exists(LicenseFilePath))
                    return null;

                var encrypted = File.ReadAllBytes(LicenseFilePath);
                // Decryption fails for another Windows account or for different entropy, and the
                // catch then turns that into null.
                var protectedData = ProtectedData.Unprotect(
                    encrypted,
                    GetEntropy(),
                    DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(protectedData);
                return _serializer.Deserialize<LicenseInfo>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike Load, Save lets I/O and encryption errors propagate to the caller.
        /// </summary>
        public void Save(LicenseInfo licenseInfo)
        {
            if (licenseInfo == null)
                throw new ArgumentNullException(nameof(licenseInfo));

            var directory = Path.GetDirectoryName(LicenseFilePath);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            var json = _serializer.Serialize(licenseInfo);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var protectedData = ProtectedData.Protect(
                plainBytes,
                GetEntropy(),
                DataProtectionScope.CurrentUser);
            // The whole file is overwritten, so only the latest record is kept.
            File.WriteAllBytes(LicenseFilePath, protectedData);
        }

        /// <summary>
        /// A delete that fails is ignored, and the old file will still load on the next check.
        /// </summary>
        public void Clear()
        {
            try
            {
                if (File.Exists(LicenseFilePath))
                    File.Delete(LicenseFilePath);
            }
            catch
            {
            }
        }

        private byte[] GetEntropy()
        {
            // The entropy ties the ciphertext to the company name and slug; changing either makes
            // existing files unreadable, which counts as no license.
            return Encoding.UTF8.GetBytes(_configuration.CompanyName + "|" + _configuration.ProductSlug);
        }
    }
}
