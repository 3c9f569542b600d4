/*
 * Exercises ObvaRiaLicenseProvider, the licence gate and HttpUpdateChecker against LoopbackServer,
 * which answers from the request path and the decoded form body. Each provider gets its own cache
 * path, and where time matters it gets a clock function pinned to hours or days after Validated.
 * This makes the offline-grace and clock-skew cases exact. RoundTripWrite seeds a previously
 * activated cache, and server.Requests shows whether a call reached the network at all.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BatchAlignmentProfileTools.Licensing;
using Xunit;

namespace BatchAlignmentProfileTools.Tests
{
    /// <summary>The licence gate and the update check against loopback stand-ins of the vendor's servers.</summary>
    public class LicensingTests
    {
        /// <summary>
        /// The instant every seeded cache claims as its last validation; each clock below is an
        /// offset from it.
        /// </summary>
        private static readonly DateTime Validated = new DateTime(2026, 7, 10, 11, 12, 13, DateTimeKind.Utc);

        /// <summary>A licence server that refuses everything, in the reply shapes of the provider's contract.</summary>
        private static (int, string) Refuse(string path, string form) => path switch
        {
            "/activate.php" when form.Contains("EXPIRED") =>
                (200, "{\"activated\":false,\"error\":\"This licence key has expired.\",\"license_key\":{\"status\":\"expired\"}}"),
            "/activate.php" => (200, "{\"activated\":false,\"error\":\"Licence key not found.\",\"license_key\":null}"),
            "/trial.php" => (200, "{\"granted\":false,\"error\":\"A trial was already used on this computer.\"}"),
            "/validate.php" => (200, "{\"valid\":false,\"error\":\"Licence key disabled.\",\"license_key\":{\"status\":\"disabled\"}}"),
            "/deactivate.php" => (200, "{\"deactivated\":false,\"error\":\"Instance not found.\"}"),
            _ => (404, "")
        };

        /// <summary>
        /// A file in a random folder that is never created, so a provider starting from it has no
        /// cache.
        /// </summary>
        private static string TempCachePath() => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "license.dat");

        private static string WriteCache(DateTime validated, string status = "active")
        {
            string path = TempCachePath();
            // Seeds an activated cache for a test key with a far-future expiry and the given
            // status; the validation time is written in round-trip "o" format so it parses back
            // exactly.
            ObvaRiaLicenseProvider.RoundTripWrite(path, "CBSL-TEST-KEY0-0001", "instance-1", status,
                "2099-01-01T00:00:00.0000000Z", validated.ToString("o"), 1, 1, false);
            return path;
        }

        [Fact]
        public void RefusedActivationTrialAndDeactivation_ReachTheUserWithTheServersMessage()
        {
            using var server = new LoopbackServer(Refuse);
            var provider = new ObvaRiaLicenseProvider(server.BaseUrl, TempCachePath(), null);

            // A blank key is refused locally, and no request reaches the server.
            Assert.Equal(LicenseStatus.Invalid, provider.Activate("  "));
            Assert.Equal("Please enter a license key.", provider.LastActionMessage);
            Assert.Empty(server.Requests);

            // The server's error text is passed through verbatim as LastActionMessage; the EXPIRED
            // key hits the branch of Refuse that reports an expired status, which maps to Expired
            // instead of Invalid.
            Assert.Equal(LicenseStatus.Invalid, provider.Activate("CBSL-WRONG"));
            Assert.Equal("Licence key not found.", provider.LastActionMessage);
            Assert.Equal(LicenseStatus.Expired, provider.Activate("CBSL-EXPIRED"));
            Assert.Equal("This licence key has expired.", provider.LastActionMessage);
            Assert.Equal(LicenseStatus.Invalid, provider.StartTrial());
            Assert.Equal("A trial was already used on this computer.", provider.LastActionMessage);
            // After a refused activation and a refused trial nothing is cached, so the provider is
            // not entitled and reports NotActivated.
            Assert.False(provider.IsEntitled());
            Assert.Equal(LicenseStatus.NotActivated, provider.GetSnapshot().Status);

            // Starts from a seeded cache, with the clock one hour after validation.
            var cached = new ObvaRiaLicenseProvider(server.BaseUrl, WriteCache(Validated), () => Validated.AddHours(1));
            // The server answers "Instance not found.", so Deactivate returns false, yet the local
            // activation is dropped and the snapshot reads NotActivated.
            Assert.False(cached.Deactivate());
            Assert.Equal(LicenseStatus.NotActivated, cached.GetSnapshot().Status);
        }

        [Fact]
        public void ServerErrorsAndNonJsonReplies_AreNoVerdict_AndLeaveTheCacheAlone()
        {
            using var down = new LoopbackServer((path, form) => (503, "Service Unavailable"));
            var provider = new ObvaRiaLicenseProvider(down.BaseUrl, TempCachePath(), null);
            // A 503 counts as no contact and gives Error, not a verdict on the key.
            Assert.Equal(LicenseStatus.Error, provider.Activate("CBSL-KEY"));
            Assert.StartsWith("Could not reach the license server.", provider.LastActionMessage);

            using var html = new LoopbackServer((path, form) => (200, "<html>maintenance</html>"));
            string cachePath = WriteCache(Validated);
            // The clock is twenty days after validation, and the service answers with HTML instead
            // of JSON.
            var cached = new ObvaRiaLicenseProvider(html.BaseUrl, cachePath, () => Validated.AddDays(20));
            Assert.Equal(LicenseStatus.Error, cached.Validate());
            Assert.StartsWith("The licence service returned an unexpected response.", cached.LastActionMessage);
            // An unreadable reply is no verdict, so the cache file survives and the key still
            // shows, masked to its first and last four characters.
            Assert.True(File.Exists(cachePath));
            Assert.Equal("CBSL…0001", cached.GetSnapshot().MaskedKey);
        }

        [Fact]
        public void OnlyInstanceNotFound_ClearsTheCache()
        {
            using var refusing = new LoopbackServer(Refuse);
            string keptPath = WriteCache(Validated);
            var kept = new ObvaRiaLicenseProvider(refusing.BaseUrl, keptPath, () => Validated.AddDays(2));
            // A disabled key is refused with Invalid, but the cache file stays; only entitlement
            // is withdrawn.
            Assert.Equal(LicenseStatus.Invalid, kept.Validate());
            Assert.Equal("Licence key disabled.", kept.LastActionMessage);
            Assert.True(File.Exists(keptPath));
            Assert.False(kept.IsEntitled());

            using var gone = new LoopbackServer((path, form) => (200, "{\"valid\":false,\"error\":\"Instance not found.\"}"));
            string clearedPath = WriteCache(Validated);
            // Of the replies tested here, Instance not found is the only one that deletes the
            // cache file and returns NotActivated.
            var cleared = new ObvaRiaLicenseProvider(gone.BaseUrl, clearedPath, () => Validated.AddDays(2));
            Assert.Equal(LicenseStatus.NotActivated, cleared.Validate());
            Assert.False(File.Exists(clearedPath));
            Assert.Equal(LicenseStatus.NotActivated, cleared.GetSnapshot().Status);
        }

        [Fact]
        public void ACachePastTheOfflineGraceOrDatedAhead_IsNotEntitled()
        {
            using var down = new LoopbackServer((path, form) => (503, ""));

            // Fifteen days after validation with the server down, the provider makes one
            // validation attempt, fails to reach the server and denies entitlement.
            var lapsed = new ObvaRiaLicenseProvider(down.BaseUrl, WriteCache(Validated), () => Validated.AddDays(15));
            Assert.False(lapsed.IsEntitled());
            Assert.Single(down.Requests);

            // A clock seven hours before the cached validation time is denied as well, and the
            // request count staying at one shows this case is decided without contacting the
            // server.
            var ahead = new ObvaRiaLicenseProvider(down.BaseUrl, WriteCache(Validated), () => Validated.AddHours(-7));
            Assert.False(ahead.IsEntitled());
            Assert.Single(down.Requests);
        }

        [Fact]
        public void Gate_DeniesAnExpiredSubscriptionWithTheRenewLine()
        {
            var d = new TestDrawing();
            using var refusing = new LoopbackServer(Refuse);
            // The cache holds status expired, and the gate is set up with the store provider first
            // and this key provider second; the denial prints the renew line to the command line.
            var key = new ObvaRiaLicenseProvider(refusing.BaseUrl, WriteCache(Validated, "expired"), () => Validated.AddHours(1));
            LicenseServices.Initialize(new DirectChannelLicenseProvider(new AutodeskEntitlementProvider(), key), key);

            Assert.False(LicenseGuard.EnsureEntitled());
            Assert.Contains("CivilBatch Suite: subscription expired — run GR_CBSL_License to renew", d.Output);
        }

        /// <summary>
        /// A key provider whose check throws, used to show that DirectChannelLicenseProvider
        /// absorbs the failure.
        /// </summary>
        private sealed class ThrowingProvider : ILicenseProvider
        {
            public bool IsEntitled() => throw new InvalidOperationException("key store unreadable");
        }

        [Fact]
        public void DirectChannel_UnpaidStoreAndAFailingKeyProvider_GrantNothing()
        {
            // The store provider grants nothing here and the key provider throws, so the channel
            // must return false without propagating the exception, record no granting source and
            // describe none.
            var provider = new DirectChannelLicenseProvider(new AutodeskEntitlementProvider(), new ThrowingProvider());

            Assert.False(provider.IsEntitled());
            Assert.Equal(EntitlementSource.None, provider.LastGrantedBy);
            Assert.Null(provider.DescribeGrantingSource());
        }

        [Fact]
        public async Task UpdateCheck_ReadsTheManifest_AndTellsUpdateReinstallNoInformationAndFailure()
        {
            // The expected results rest on 99.1.0 being newer than the running version.
            string manifest = "{\"version\":\"99.1.0\",\"notes\":\"Faster slicing.\",\"released\":\"2026-12-01\",\"download\":\"https://example.invalid/setup\"}";
            using var server = new LoopbackServer((path, form) => path switch
            {
                "/newer.json" => (200, manifest),
                "/reinstall.json" => (200, "{\"version\":\"99.1.0\",\"min_supported\":\"50.0\"}"),
                "/broken.json" => (200, "{\"version\": "),
                _ => (404, "")
            });

            UpdateInfo newer = await new HttpUpdateChecker(server.BaseUrl + "newer.json").CheckAsync();
            Assert.True(newer.CheckSucceeded && newer.IsUpdateAvailable && !newer.RequiresReinstall);
            Assert.Equal("99.1.0", newer.LatestVersion);
            Assert.Equal("Faster slicing.", newer.ReleaseNotes);
            Assert.Equal("2026-12-01", newer.ReleasedDate);

            // With min_supported 50.0, the same version is reported as RequiresReinstall.
            Assert.True((await new HttpUpdateChecker(server.BaseUrl + "reinstall.json").CheckAsync()).RequiresReinstall);

            // A 404 counts as a successful check with no information, not as a failure or an
            // update.
            UpdateInfo missing = await new HttpUpdateChecker(server.BaseUrl + "missing.json").CheckAsync();
            Assert.True(missing.CheckSucceeded && missing.InfoUnavailable && !missing.IsUpdateAvailable);

            // Truncated JSON makes the check fail.
            UpdateInfo broken = await new HttpUpdateChecker(server.BaseUrl + "broken.json").CheckAsync();
            Assert.False(broken.CheckSucceeded);
        }
    }
}
