/*
 * Holds the license record that LicenseStore persists as JSON: key, product, machine, status and
 * timestamps. Create builds a fresh active record at activation, ApplyServerResponse merges a
 * successful server reply into an existing record, and MatchesEnvironment lets the gate reject
 * records from other machines or products.
 */
using System;

namespace PdfFiller.LicenseSystem
{
    public sealed class LicenseInfo
    {
        public string LicenseKey { get; set; }

        public string Product { get; set; }

        public string Machine { get; set; }

        public string Status { get; set; }

        public DateTime ActivatedAtUtc { get; set; }

        public DateTime LastValidatedAtUtc { get; set; }

        public DateTime LastServerContactUtc { get; set; }

        public DateTime? ExpiresAtUtc { get; set; }

        /// <summary>
        /// The comparison ignores case; because the machine is compared against the current
        /// Environment.MachineName, renaming the computer makes the stored record fail.
        /// </summary>
        public bool MatchesEnvironment(LicenseConfiguration configuration)
        {
            return string.Equals(Product, configuration.ProductSlug, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        public static LicenseInfo Create(string licenseKey, LicenseConfiguration configuration)
        {
            var now = DateTime.UtcNow;
            return new LicenseInfo
            {
                LicenseKey = licenseKey,
                Product = configuration.ProductSlug,
                Machine = Environment.MachineName,
                Status = "active",
                ActivatedAtUtc = now,
                LastValidatedAtUtc = now,
                LastServerContactUtc = now
            };
        }

        /// <summary>
        /// The response is dereferenced directly, so it must not be null. Blank fields keep their
        /// existing values, and the status falls back to "active" only when both the reply and the
        /// record are blank; both timestamps are always refreshed.
        /// </summary>
        public void ApplyServerResponse(LicenseServerResponse response)
        {
            var now = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(response.Status))
            {
                Status = response.Status;
            }
            else if (string.IsNullOrWhiteSpace(Status))
            {
                Status = "active";
            }

            if (!string.IsNullOrWhiteSpace(response.Product))
                Product = response.Product;
            // Expiry is only ever replaced, never cleared, by a reply that lacks one.
            if (response.ExpiresAtUtc.HasValue)
                ExpiresAtUtc = response.ExpiresAtUtc.Value;

            LastValidatedAtUtc = now;
            LastServerContactUtc = now;
            // Backfills the activation time for a record that was loaded with the default value.
            if (ActivatedAtUtc == DateTime.MinValue)
                ActivatedAtUtc = now;
        }
    }
}
