/*
 * Fetches a JSON version manifest over HTTPS and reduces every outcome to an immutable UpdateInfo.
 * CheckAsync prepares TLS, calls FetchOnce, and retries once when TlsHardening reports a
 * repairable handshake failure. FetchOnce maps HTTP error statuses to NoInfo and passes the body
 * to ParseManifest, where malformed JSON or an unreadable version becomes Failed.
 * ParseManifestCore compares the manifest version with the running assembly's version after
 * padding missing parts with zero, and flags a reinstall when the running build is below
 * min_supported. One static HttpClient with a fixed timeout serves all instances.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using static System.String;

namespace BatchAlignmentProfileTools.Licensing
{
    /// <summary>
    /// Result of a single version probe. Immutable snapshot.
    /// </summary>
    public sealed class UpdateInfo
    {
        /// <summary>
        /// Only the first three parameters are required. The defaults describe a successful probe
        /// with usable information; Failed and NoInfo override checkSucceeded and infoUnavailable.
        /// </summary>
        public UpdateInfo(
            bool isUpdateAvailable,
            string currentVersion,
            string latestVersion,
            string? downloadUrl = null,
            string? releaseNotes = null,
            bool checkSucceeded = true,
            bool infoUnavailable = false,
            bool requiresReinstall = false,
            string? releasedDate = null)
        {
            IsUpdateAvailable = isUpdateAvailable;
            CurrentVersion = currentVersion;
            LatestVersion = latestVersion;
            DownloadUrl = downloadUrl;
            ReleaseNotes = releaseNotes;
            CheckSucceeded = checkSucceeded;
            InfoUnavailable = infoUnavailable;
            RequiresReinstall = requiresReinstall;
            ReleasedDate = releasedDate;
        }

        /// <summary>True only when the probe resolved AND the remote version is strictly newer.</summary>
        public bool IsUpdateAvailable { get; }

        /// <summary>Dotted version of the running assembly.</summary>
        public string CurrentVersion { get; }

        /// <summary>Remote version as the manifest carried it (trimmed); empty when unknown.</summary>
        public string LatestVersion { get; }

        /// <summary>Manifest-supplied download URL, if any.</summary>
        public string? DownloadUrl { get; }

        /// <summary>Remote-supplied release summary, if the response carried one; null otherwise.</summary>
        public string? ReleaseNotes { get; }

        /// <summary>False on every failure leg: transport, malformed payload, unexpected fault.</summary>
        public bool CheckSucceeded { get; }

        /// <summary>True when the endpoint answered but gave no usable update information.</summary>
        public bool InfoUnavailable { get; }

        /// <summary>True when <c>min_supported</c> (manifest) is above this install — a reinstall, not an update, is what's needed.</summary>
        public bool RequiresReinstall { get; }

        /// <summary>"released" date for the dialog; null when the manifest doesn't carry one.</summary>
        public string? ReleasedDate { get; }
    }

    /// <summary>
    /// Reads the version manifest (JSON) over HTTPS. The request carries no project data,
    /// credential or identifier — version data only.
    /// </summary>
    public sealed class HttpUpdateChecker : IUpdateChecker
    {
        /// <summary>
        /// Used whenever the constructor receives null, empty or whitespace.
        /// </summary>
        public const string DefaultManifestUrl = "https://vendor.example/version/cbsl.json";
        /// <summary>
        /// Applied as the shared client's Timeout, so one request can wait up to this long.
        /// AutomaticUpdateCheck stops waiting sooner with its own ceiling.
        /// </summary>
        private const int RequestTimeoutSeconds = 15;

        private readonly string _manifestUrl;

        /// <param name="manifestUrl">Override for self-tests; null uses <see cref="DefaultManifestUrl"/>.</param>
        public HttpUpdateChecker(string? manifestUrl = null)
        {
            // The null-forgiving operator holds because the null and whitespace cases took the
            // first branch.
            _manifestUrl = string.IsNullOrWhiteSpace(manifestUrl) ? DefaultManifestUrl : manifestUrl!;
        }

        /// <summary>Probe the manifest. Every fault path collapses to an <see cref="UpdateInfo"/>
        /// with <see cref="UpdateInfo.CheckSucceeded"/> false — never a throw. A TLS handshake
        /// failure gets one retry after the protocol repair.</summary>
        [SuppressMessage("Design", "CA1031", Justification = "network helpers return versioned outcomes on every fault path — throwing would take a command down")]
        public async Task<UpdateInfo> CheckAsync()
        {
            // Read once and reused for every result, so even failure outcomes report the running
            // version.
            string currentVersion = GetCurrentVersionString();
            if (string.IsNullOrWhiteSpace(_manifestUrl))
            {
                return NoInfo(currentVersion);
            }
            try
            {
                // Runs before the first request so an explicit protocol set without TLS 1.2 is
                // repaired up front. After its first call anywhere in the process it returns at
                // once.
                TlsHardening.EnsureModernTlsEnabled("[updates]");
                return await FetchOnce(currentVersion).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Returns true only when the flag was SystemDefault and the exception chain holds
                // a handshake failure, having already switched protocols. Anything else, such as a
                // DNS failure, is logged once below and becomes Failed.
                if (TlsHardening.TryEnableTls12ForRetry(ex, "[updates]"))
                {
                    try
                    {
                        // Second and last attempt; a failure here is logged under its own context
                        // and does not loop.
                        return await FetchOnce(currentVersion).ConfigureAwait(false);
                    }
                    catch (Exception retryEx)
                    {
                        LicenseLog.Chain("[updates] TLS12 retry against " + _manifestUrl, retryEx);
                        return Failed(currentVersion);
                    }
                }
                LicenseLog.Chain("[updates] fetching " + _manifestUrl, ex);
                return Failed(currentVersion);
            }
        }

        private async Task<UpdateInfo> FetchOnce(string currentVersion)
        {
            string payload;
            // The using disposes the response once the body string is read, before parsing starts.
            using (HttpResponseMessage response = await _http.GetAsync(_manifestUrl).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // A status such as 404 or 500 is logged with its number and name and reported
                    // as NoInfo rather than Failed. Callers can thus tell "answered without
                    // information" from "unreachable or unreadable".
                    LicenseLog.Line($"[updates] HTTP {(int)response.StatusCode} {response.StatusCode} from {_manifestUrl} — treating as 'no update information available'");
                    return NoInfo(currentVersion);
                }
                payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            // ParseManifest returns null for an empty body, non-object JSON, a missing version or
            // an unparseable version, and all of these become Failed.
            return ParseManifest(payload, currentVersion) ?? Failed(currentVersion);
        }

        /// <summary>Manifest {version, download, notes, released, min_supported}; property names
        /// matched case-insensitively. Malformed or version-less manifests yield null.</summary>
        [SuppressMessage("Design", "CA1031", Justification = "network helpers return versioned outcomes on every fault path — throwing would take a command down")]
        private static UpdateInfo? ParseManifest(string? json, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                // Wrapped so that a JsonException from Parse, or any other fault in the core,
                // becomes a logged null instead of escaping.
                return ParseManifestCore(json!, currentVersion);
            }
            catch (Exception ex)
            {
                LicenseLog.Line($"[updates] manifest parse failed ({ex.GetType().Name}: {ex.Message}) — treated as 'no update information'.");
                return null;
            }
        }

        /// <summary>Compares the manifest version with the running one; <c>min_supported</c> above
        /// the running build means reinstall rather than update.</summary>
        private static UpdateInfo? ParseManifestCore(string json, string currentVersion)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // The root element is valid only while document lives; every value is extracted as a
            // string before the using ends.
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                // For example, a top-level array or number parses as JSON but is rejected here.
                return null; // valid JSON but not the expected manifest table
            }

            string? versionRaw = GetStringPropertyCI(root, "version");
            if (string.IsNullOrWhiteSpace(versionRaw))
            {
                return null;
            }
            // If either version fails to parse, nothing is compared and the result becomes Failed.
            // For example, "1.2-beta" does not parse.
            if (!TryParseVersion(versionRaw!, out Version remote) || !TryParseVersion(currentVersion, out Version running))
            {
                return null; // can't tell / don't guess
            }

            bool available = CompareNormalized(remote, running) > 0;
            bool requiresReinstall = false;
            string? minSupported = GetStringPropertyCI(root, "min_supported");
            // An absent or unparseable min_supported leaves requiresReinstall false instead of
            // failing the whole check.
            if (!string.IsNullOrWhiteSpace(minSupported) && TryParseVersion(minSupported!, out Version min))
            {
                // Example: running 1.10.0 with min_supported "1.11" sets requiresReinstall true,
                // independent of whether an update is available.
                requiresReinstall = CompareNormalized(running, min) < 0;
            }

            return new UpdateInfo(
                isUpdateAvailable: available,
                currentVersion: currentVersion,
                latestVersion: versionRaw!.Trim(),
                downloadUrl: GetStringPropertyCI(root, "download"),
                releaseNotes: GetStringPropertyCI(root, "notes"),
                checkSucceeded: true,
                infoUnavailable: false,
                requiresReinstall: requiresReinstall,
                releasedDate: GetStringPropertyCI(root, "released"));
        }

        /// <summary>String property lookup over a JSON object; tolerates the property
        /// being absent or non-string rather than throwing.</summary>
        private static string? GetStringPropertyCI(JsonElement obj, string name)
        {
            // Linear scan that returns the first case-insensitive name match. If the manifest
            // repeats a name in different casing, only the first occurrence counts.
            foreach (JsonProperty property in obj.EnumerateObject())
            {
                if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A matching property holding a number, object or null yields null rather than a
                // conversion. A numeric "version": 1.2 therefore makes the check fail.
                return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
            }
            return null;
        }

        /// <summary>Dotted three-part version (e.g. "1.12.18") of this assembly.</summary>
        internal static string GetCurrentVersionString()
        {
            // If the assembly carries no version, "0.0.0" is reported, which makes almost any
            // manifest version compare as newer.
            Version? version = typeof(HttpUpdateChecker).Assembly.GetName().Version;
            if (version is null)
            {
                return "0.0.0";
            }
            // A version with only major.minor has Build == -1; print two parts then.
            return version.Build >= 0 ? version.ToString(3) : version.ToString(2);
        }

        /// <summary>
        /// Shared client: fixed timeout, no-cache, and a product/version user agent.
        /// </summary>
        private static HttpClient CreateClient()
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds)
            };
            // NoCache asks caches along the way to revalidate, so a newly published manifest is
            // picked up.
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // The same version string used for comparison goes into the User-Agent. This runs
            // once, when the static client is created.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("CivilBatchSuite/" + GetCurrentVersionString());
            return client;
        }

        /// <summary>Numeric version parse ("v" prefix tolerated) — never throws; a miss leaves
        /// version 0.0 and returns false as a "can't tell" signal.</summary>
        private static bool TryParseVersion(string text, out Version version)
        {
            // Trims, then strips leading v or V, so " V1.4.2 " becomes "1.4.2". Version.TryParse
            // needs two to four numeric parts, so "1" alone fails.
            if (Version.TryParse(text.Trim().TrimStart('v', 'V'), out var parsed) && parsed is not null)
            {
                version = parsed;
                return true;
            }
            // The out value must be assigned even on a miss; every caller ignores it when the
            // result is false.
            version = new Version(0, 0);
            return false;
        }

        /// <summary>Compares two versions with missing build/revision parts treated as 0.</summary>
        private static int CompareNormalized(Version remote, Version running)
        {
            // Version stores absent Build and Revision as -1, so a plain CompareTo ranks 1.2 below
            // 1.2.0.0. Clamping to 0 makes them equal.
            var normalizedRemote = new Version(remote.Major, remote.Minor, Math.Max(remote.Build, 0), Math.Max(remote.Revision, 0));
            var normalizedRunning = new Version(running.Major, running.Minor, Math.Max(running.Build, 0), Math.Max(running.Revision, 0));
            return normalizedRemote.CompareTo(normalizedRunning);
        }

        /// <summary>Unreachable / malformed — no version info at all.</summary>
        private static UpdateInfo Failed(string currentVersion)
        {
            // CheckSucceeded false means the probe got no usable answer; AutomaticUpdateCheck
            // stays silent on it.
            return new UpdateInfo(isUpdateAvailable: false, currentVersion: currentVersion, latestVersion: Empty, downloadUrl: null, releaseNotes: null, checkSucceeded: false);
        }

        /// <summary>No manifest configured, or the endpoint answered with an HTTP error status.</summary>
        private static UpdateInfo NoInfo(string currentVersion)
        {
            // CheckSucceeded true with InfoUnavailable true means the endpoint was reached but
            // offered nothing to compare.
            return new UpdateInfo(isUpdateAvailable: false, currentVersion: currentVersion, latestVersion: Empty, downloadUrl: null, releaseNotes: null, checkSucceeded: true, infoUnavailable: true);
        }

        /// <summary>
        /// One client shared by every HttpUpdateChecker for the life of the process, created by the
        /// static initializer before first use. Reusing it keeps connections pooled instead of
        /// opening a new client per check.
        /// </summary>
        private static readonly HttpClient _http = CreateClient();
    }
}
