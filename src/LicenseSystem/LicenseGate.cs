/*
 * Decides whether the app may run by combining the encrypted local license record from
 * LicenseStore with server calls made through LicenseClient. CheckAccessAsync first rejects
 * missing, mismatched or blocked cached records, then trusts a recent validation, and otherwise
 * revalidates online, falling back to offline grace only on a network failure. ActivateAsync saves
 * a fresh record after a successful server activation, and DeactivateAndClearAsync tells the
 * server and deletes the local file. Each path sets CurrentLicense, which IsLicensed reads, so
 * both reflect only the most recent call.
 */
using System;
using System.Threading.Tasks;

namespace PdfFiller.LicenseSystem
{
    public sealed class LicenseGate
    {
        private readonly LicenseConfiguration _configuration;
        private readonly LicenseClient _client;
        private readonly LicenseStore _store;

        public LicenseGate(
            LicenseConfiguration configuration,
            LicenseClient client,
            LicenseStore store)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public LicenseConfiguration Configuration
        {
            get { return _configuration; }
        }

        /// <summary>
        /// Null whenever the latest check or activation did not grant access.
        /// </summary>
        public LicenseInfo CurrentLicense { get; private set; }

        /// <summary>
        /// True only when a record is held and its status is not one of the blocking codes.
        /// </summary>
        public bool IsLicensed
        {
            get
            {
                return CurrentLicense != null &&
                    !LicenseMessages.IsBlockingStatus(CurrentLicense.Status);
            }
        }

        public static LicenseGate CreateDefault()
        {
            return Create(LicenseConfiguration.CreateDefault());
        }

        /// <summary>
        /// The arguments become the configuration's product slug and API base.
        /// </summary>
        public static LicenseGate CreateDefault(string productId, string licenseEndpoint, bool closeRegistrationOnUninstall)
        {
            return Create(LicenseConfiguration.CreateDefault(productId, licenseEndpoint, closeRegistrationOnUninstall));
        }

        private static LicenseGate Create(LicenseConfiguration configuration)
        {
            var client = new LicenseClient(configuration);
            var store = new LicenseStore(configuration);
            return new LicenseGate(configuration, client, store);
        }

        /// <summary>
        /// Checks run cheapest first, and none of the first four needs the network, so an
        /// already-blocked or recently validated record resolves offline.
        /// </summary>
        public async Task<LicenseGateResult> CheckAccessAsync()
        {
            var cached = _store.Load();
            // A missing or keyless record asks for activation with no error code and no message.
            if (cached == null || string.IsNullOrWhiteSpace(cached.LicenseKey))
            {
                CurrentLicense = null;
                return RequiresActivation();
            }

            // A record copied from another machine or saved for another product slug is rejected
            // as wrong_product without a server call.
            if (!cached.MatchesEnvironment(_configuration))
            {
                CurrentLicense = null;
                return RequiresActivation(
                    "wrong_product",
                    LicenseMessages.GetFriendlyMessage("wrong_product"));
            }

            // A blocking status saved earlier, such as revoked, stops the app here until the user
            // activates again.
            if (LicenseMessages.IsBlockingStatus(cached.Status))
            {
                CurrentLicense = null;
                return RequiresActivation(
                    cached.Status,
                    LicenseMessages.GetFriendlyMessage(cached.Status));
            }

            // Example: validated 3 days ago with a 7-day interval, so access is allowed without
            // contacting the server.
            if (IsValidationCurrent(cached))
            {
                CurrentLicense = cached;
                return Allowed(cached);
            }

            // ConfigureAwait(false) lets the rest of this method resume on a thread-pool thread,
            // so nothing after this await may touch UI objects.
            var result = await _client.ValidateAsync(cached.LicenseKey).ConfigureAwait(false);
            if (result.Success)
            {
                cached.ApplyServerResponse(result.ServerResponse);
                // The record is saved even when the new status blocks, so the next start fails
                // early at the cached-status check instead of calling the server.
                if (LicenseMessages.IsBlockingStatus(cached.Status))
                {
                    CurrentLicense = null;
                    _store.Save(cached);
                    return RequiresActivation(
                        cached.Status,
                        LicenseMessages.GetFriendlyMessage(cached.Status));
                }

                _store.Save(cached);
                CurrentLicense = cached;
                return Allowed(cached);
            }

            // Example: last validated 10 days ago and the server unreachable, so 10 ≤ 14 allows
            // access with the offline message; at 15 days the user must activate and sees the
            // network message.
            if (result.IsNetworkFailure && IsWithinOfflineGrace(cached))
            {
                CurrentLicense = cached;
                return Allowed(cached, offlineGrace: true);
            }

            // The status is persisted only when the server actually answered (a nonzero HTTP
            // status) with one of six lasting codes; rate_limited and product_validation_disabled
            // block now but are not saved, so a later start retries. Only LastServerContactUtc is
            // refreshed, so the validation age keeps growing.
            if (result.ServerResponse != null &&
               result.ServerResponse.HttpStatusCode > 0 &&
               IsPersistentBlockingStatus(result.ErrorCode))
            {
                cached.Status = result.ErrorCode;
                cached.LastServerContactUtc = DateTime.UtcNow;
                _store.Save(cached);
            }

            // Every other failure leaves the stored file untouched.
            CurrentLicense = null;
            return RequiresActivation(result.ErrorCode, result.Message);
        }

        /// <summary>
        /// On failure nothing is stored and CurrentLicense is cleared; on success the new record
        /// overwrites any previously saved one.
        /// </summary>
        public async Task<LicenseGateResult> ActivateAsync(string licenseKey)
        {
            var normalizedKey = LicenseClient.NormalizeLicenseKey(licenseKey);
            var result = await _client.ActivateAsync(normalizedKey).ConfigureAwait(false);
            if (!result.Success)
            {
                CurrentLicense = null;
                return RequiresActivation(result.ErrorCode, result.Message);
            }

            // Create stamps the configured slug and this machine's name, so MatchesEnvironment
            // passes on later checks unless the server reply changes the product.
            var info = LicenseInfo.Create(normalizedKey, _configuration);
            info.ApplyServerResponse(result.ServerResponse);
            _store.Save(info);
            CurrentLicense = info;
            return Allowed(info);
        }

        /// <summary>
        /// The local file is cleared even when server deactivation fails; the returned result is
        /// the server's, or a success with a null response when no key was stored.
        /// </summary>
        public async Task<LicenseResult> DeactivateAndClearAsync()
        {
            var info = _store.Load();
            LicenseResult result = null;
            if (info != null && !string.IsNullOrWhiteSpace(info.LicenseKey))
            {
                result = await _client.DeactivateAsync(info.LicenseKey).ConfigureAwait(false);
            }

            _store.Clear();
            CurrentLicense = null;
            return result ?? LicenseResult.Succeeded(null);
        }

        private bool IsValidationCurrent(LicenseInfo licenseInfo)
        {
            // DateTime.MinValue marks a record that was never validated, which always forces a
            // server call and never qualifies for grace.
            if (licenseInfo.LastValidatedAtUtc == DateTime.MinValue)
                return false;
            return (DateTime.UtcNow - licenseInfo.LastValidatedAtUtc) <
               _configuration.RevalidationInterval;
        }

        private bool IsWithinOfflineGrace(LicenseInfo licenseInfo)
        {
            if (licenseInfo.LastValidatedAtUtc == DateTime.MinValue)
                return false;
            return (DateTime.UtcNow - licenseInfo.LastValidatedAtUtc) <=
               _configuration.OfflineGracePeriod;
        }

        /// <summary>
        /// Lasting codes are compared after normalization, so "Revoked " matches revoked.
        /// </summary>
        private static bool IsPersistentBlockingStatus(string code)
        {
            var normalized = LicenseMessages.Normalize(code);
            return normalized == "invalid_key" ||
               normalized == "wrong_product" ||
               normalized == "expired" ||
               normalized == "inactive" ||
               normalized == "revoked" ||
               normalized == "paused";
        }

        private static LicenseGateResult Allowed(LicenseInfo licenseInfo, bool offlineGrace = false)
        {
            return new LicenseGateResult
            {
                IsLicensed = true,
                IsOfflineGrace = offlineGrace,
                LicenseInfo = licenseInfo,
                Message = offlineGrace ? "Using cached activation while offline." : null
            };
        }

        private static LicenseGateResult RequiresActivation(string errorCode = null, string message = null)
        {
            return new LicenseGateResult
            {
                IsLicensed = false,
                RequiresActivation = true,
                ErrorCode = errorCode,
                Message = message
            };
        }
    }
}
