/*
 * Checks how the license gate decides access. The gate is built with a server address nothing
 * answers, so any server call fails as a network failure. Each test starts and ends with the
 * stored activation cleared through a LicenseStore made from the gate's own configuration, so the
 * tests and the gate read and write the same record. Most tests seed that record with
 * StoredRecord, change its machine, status or last validation time, and read the CheckAccessAsync
 * result. One test instead builds a second gate on the address in an environment variable and
 * checks that a refused activation stores nothing.
 */
using System;
using System.Threading.Tasks;
using PdfFiller.LicenseSystem;
using Xunit;

namespace PdfFiller.Tests
{
    /// <summary>
    /// The gate as App.OnStartup builds it. Every test here shares the one stored activation file of
    /// this user, so they run one at a time and leave no stored activation behind.
    /// </summary>
    [Collection("stored activation")]
    public class LicenseGateTests : IDisposable
    {
        // Nothing listens on port 1, so any server call fails as a network failure.
        private const string UnreachableEndpoint = "https://localhost:1/api/v1/";

        private readonly LicenseGate _gate;
        private readonly LicenseStore _store;

        public LicenseGateTests()
        {
            // Built on the unreachable endpoint, so a result that needed the server shows up as a
            // network failure or as offline grace.
            _gate = LicenseGate.CreateDefault(AppConfiguration.Current.ProductId, UnreachableEndpoint, false);
            // Sharing the gate's configuration makes Save, Load and Clear here act on the record
            // the gate itself reads.
            _store = new LicenseStore(_gate.Configuration);
            // Clearing here as well as in Dispose means a test never starts from a record left by
            // a run that stopped before Dispose.
            _store.Clear();
        }

        public void Dispose()
        {
            _store.Clear();
        }

        [Fact]
        public async Task Start_WithoutStoredActivation_RequiresActivationWithoutServerCall()
        {
            // Nothing is stored, so the gate can only answer from local state.
            var result = await _gate.CheckAccessAsync();

            Assert.False(result.IsLicensed);
            Assert.True(result.RequiresActivation);
            // A server call would have failed with the code "network".
            Assert.Null(result.ErrorCode);
        }

        [Fact]
        public async Task Reset_ClearsStoredActivation_AndSucceedsWhenNoKeyIsStored()
        {
            _store.Save(StoredRecord(TimeSpan.FromDays(1)));

            await _gate.DeactivateAndClearAsync();
            Assert.Null(_store.Load());
            Assert.False(_gate.IsLicensed);

            // The second reset runs with nothing stored; it must still succeed, and its null
            // server response shows the server was not asked.
            var again = await _gate.DeactivateAndClearAsync();
            Assert.True(again.Success);
            Assert.Null(again.ServerResponse);
        }

        [Fact]
        public async Task StoredRecord_ValidatedWithinRevalidationInterval_IsAllowedWithoutServer()
        {
            // One day is inside the 7-day revalidation interval, so the record alone is enough.
            _store.Save(StoredRecord(TimeSpan.FromDays(1)));

            var result = await _gate.CheckAccessAsync();

            Assert.True(result.IsLicensed);
            // Asking the unreachable server would have left only offline grace.
            Assert.False(result.IsOfflineGrace);
            Assert.True(_gate.IsLicensed);
        }

        [Fact]
        public async Task StoredRecord_OfAnotherMachine_IsRefusedAsWrongProduct()
        {
            var record = StoredRecord(TimeSpan.FromDays(1));
            // Only the machine differs from what LicenseInfo.Create filled in, yet the gate
            // reports it under the wrong_product code.
            record.Machine = "ANOTHER-" + Environment.MachineName;
            _store.Save(record);

            var result = await _gate.CheckAccessAsync();

            Assert.False(result.IsLicensed);
            Assert.Equal("wrong_product", result.ErrorCode);
            Assert.Equal("That key is for a different product.", result.Message);
        }

        [Fact]
        public async Task StoredRecord_WithBlockingStatus_IsRefusedWithItsMessage()
        {
            var record = StoredRecord(TimeSpan.FromDays(1));
            // The record was validated only a day ago, but a blocking status is refused locally
            // with its own code and message.
            record.Status = "expired";
            _store.Save(record);

            var result = await _gate.CheckAccessAsync();

            Assert.False(result.IsLicensed);
            Assert.Equal("expired", result.ErrorCode);
            Assert.Equal("This license has expired.", result.Message);
        }

        [Fact]
        public async Task StoredRecord_WithinOfflineGrace_IsAllowedWhenServerIsUnreachable()
        {
            // Past the 7-day revalidation interval, inside the 14-day offline grace period.
            _store.Save(StoredRecord(TimeSpan.FromDays(10)));

            // At 10 days the gate must revalidate, gets the network failure, and falls back on
            // grace because 10 is still under 14.
            var result = await _gate.CheckAccessAsync();

            Assert.True(result.IsLicensed);
            Assert.True(result.IsOfflineGrace);
        }

        [Fact]
        public async Task Activate_AtTheStandInServer_IsRefusedAndNothingIsStored()
        {
            // The endpoint comes from the environment; if it is unset the test fails with this
            // message rather than calling an empty address.
            string endpoint = Environment.GetEnvironmentVariable("PDFFILLER_LICENSE_ENDPOINT");
            Assert.False(string.IsNullOrEmpty(endpoint), "PDFFILLER_LICENSE_ENDPOINT names the license stand-in (.ci/run starts it).");
            var gate = LicenseGate.CreateDefault(AppConfiguration.Current.ProductId, endpoint, false);

            // The key is written with spaces and in lower case, unlike the dashed upper-case form
            // in StoredRecord.
            var result = await gate.ActivateAsync("ab12c d34ef gh56i");

            Assert.False(result.IsLicensed);
            Assert.Equal("invalid_key", result.ErrorCode);
            Assert.Equal("That license key was not found.", result.Message);
            // Read through this test's store: a refused activation leaves no record for a later
            // start to load.
            Assert.Null(_store.Load());
        }

        /// <summary>
        /// Makes a record for a fixed key with the gate's configuration and backdates its last
        /// validation by validatedAgo, for example ten days before now for TimeSpan.FromDays(10);
        /// callers change Machine or Status before saving.
        /// </summary>
        private LicenseInfo StoredRecord(TimeSpan validatedAgo)
        {
            var record = LicenseInfo.Create("AB12C-D34EF-GH56I", _gate.Configuration);
            record.LastValidatedAtUtc = DateTime.UtcNow - validatedAgo;
            return record;
        }
    }
}
