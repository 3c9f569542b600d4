/*
 * Decides whether the product may run on this machine by keeping one licence record in memory and
 * in a per-user file, and by reconciling that record with a remote HTTP licence API. Each public
 * operation takes the _sync lock, loads the record lazily through GetOrLoadCache, and reaches the
 * server only through PostLicenseRequest, which sorts every reply into one CallOutcome. Verdicts
 * update the record through BuildCacheFromResponse or ApplyLicenseKeyObject. SaveCache then
 * persists it as compact JSON whose UTF-8 bytes are XORed with a repeating key and stored as
 * Base64. The injected clock drives every time comparison, so the revalidation, grace and rollback
 * windows can be tested with a fixed time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BatchAlignmentProfileTools.Licensing
{
    /// <summary>
    /// Server-validated subscription licensing against the License API v1 over
    /// HTTPS. The machine is fingerprinted, there is a 14-day offline grace
    /// window, and the local clock is checked for rollback.
    ///
    /// Contract:
    ///   * POST validate.php with the fields license_key and instance_id. The
    ///     reply is HTTP 200 {valid, license_key{status,expires_at,
    ///     activation_limit,activation_usage,...}, instance|null, error}.
    ///   * validate does not create an activation. activate.php (fields
    ///     license_key, instance_name) does, and it uses up one activation slot.
    ///   * The ONLY response that may clear the local cache is HTTP 200 with
    ///     {"valid":false,"error":"Instance not found."}.
    ///   * A body that does not parse as a JSON object, any other HTTP status,
    ///     and any transport failure NEVER clears the cache.
    ///   * Every endpoint is a .php file directly under the API base.
    ///
    /// The order is: machine identity, then the online verdict, then offline
    /// grace, then deny.
    /// </summary>
    public sealed class ObvaRiaLicenseProvider : ILicenseProvider, ILicenseManager
    {
        // ------------------------------------------------------------------
        // Committed constants
        // ------------------------------------------------------------------
        /// <summary>License API base, trailing slash included.</summary>
        public const string ApiBaseUrl = "https://vendor.example/license/v1/";

        /// <summary>Where the non-valid / lapsed-grace states send the customer.</summary>
        public const string RenewUrl = "https://vendor.example/en/plugins/civilbatch-suite";

        public const string ProductPageUrl = "https://vendor.example/en/plugins/civilbatch-suite";

        /// <summary>Machine fingerprint prefix. The fingerprint is the prefix,
        /// a dash and the first 40 hex characters of SHA-256 of the machine GUID.</summary>
        public const string FingerprintPrefix = "CBSL";

        /// <summary>Product identifier.</summary>
        public const string ProductCode = "CBSL-PRO-ANNUAL";

        public const string ProductName = "CivilBatch Suite";

        /// <summary>
        /// Appended to several customer-facing failure messages below, so changing it changes every
        /// support hint at once.
        /// </summary>
        public const string SupportEmail = "support@vendor.example";

        /// <summary>Offline grace window (days). When no server verdict can be
        /// obtained, an active cached record that was last validated within
        /// this many days still entitles.</summary>
        public const int OfflineGraceDays = 14;

        /// <summary>A server revalidation is attempted when the cached record
        /// is older than this.</summary>
        public const int RevalidateIntervalHours = 24;

        /// <summary>Maximum tolerated backward clock drift. A last-validated
        /// timestamp further in the future than this is treated as tampering,
        /// and the licence fails closed.</summary>
        public const double MaxTimeTravelHours = -6;

        /// <summary>HTTP timeout.</summary>
        private const int RequestTimeoutSeconds = 15;

        /// <summary>Rolling-XOR key for the cached-license file.</summary>
        private static readonly byte[] _obfuscationKey = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };

        /// <summary>
        /// TryRefreshFromServer compares this ordinally and case-sensitively with the server's
        /// error text. Any change in wording or letter case on the server side stops the cache from
        /// being cleared.
        /// </summary>
        private const string InstanceNotFoundError = "Instance not found.";

        /// <summary>
        /// Validate shows this after the instance-not-found verdict has already cleared the cache,
        /// so the user's next step has to be a fresh Activate.
        /// </summary>
        private const string ReactivateMessage =
            "This computer's activation is no longer registered on the license server. Please activate again with your license key.";

        /// <summary>Failure text shown for a reply that is not a verdict.</summary>
        private const string UnexpectedResponseMessage =
            "The licence service returned an unexpected response. " +
            "Please contact support at " + SupportEmail + ".";

        /// <summary>
        /// Used for transport failures without a TLS signal and for HTTP 5xx replies. Both cases
        /// are treated as the server not being reached.
        /// </summary>
        private const string ServerUnreachableMessage =
            "Could not reach the license server. Check your internet connection and try again.";

        /// <summary>
        /// Chosen instead of ServerUnreachableMessage when the latest PostLicenseRequest ended in a
        /// TLS handshake failure. Built by constant concatenation, so it follows any change to the
        /// parts it is made from.
        /// </summary>
        private const string ServerUnreachableTlsMessage =
            ServerUnreachableMessage +
            " If your connection is working, this may be a security-protocol (TLS) problem on this computer — please contact support at " +
            SupportEmail + ".";

        // ------------------------------------------------------------------
        // State
        // ------------------------------------------------------------------
        private readonly string _apiBase;
        /// <summary>
        /// File holding the encoded record. The default constructor places it under the user's
        /// roaming application data folder.
        /// </summary>
        private readonly string _cachePath;
        /// <summary>
        /// Clock for every time comparison in this class. The internal constructor lets tests pass
        /// a fixed or advancing UTC time.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Guards _cache, _cacheLoaded and the cache file. Each public operation holds it for its
        /// whole run, including the blocking HTTP calls, so concurrent callers wait behind a slow
        /// server.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// In-memory record, null when no licence is held. Meaningful only once _cacheLoaded is
        /// true.
        /// </summary>
        private LicenseCache _cache;
        /// <summary>
        /// Set by the first load, save or clear. A missing or rejected file is therefore read only
        /// once per instance, and later calls reuse the null result instead of reading the disk
        /// again.
        /// </summary>
        private bool _cacheLoaded;
        /// <summary>
        /// Reset at the start of every PostLicenseRequest and set only when that request ended in a
        /// TLS handshake failure. Callers read it right after the request to choose their message.
        /// </summary>
        private bool _lastTransportFailureWasTls;

        /// <summary>
        /// Explanation from the latest Activate, StartTrial, Validate or Deactivate. Each of these
        /// sets it to null first, so null afterwards means the call produced no explanation.
        /// </summary>
        public string LastActionMessage { get; private set; }

        /// <summary>
        /// Body of the last reply that arrived, whatever its status. StartTrial quotes its head in
        /// the log when a grant carries no key.
        /// </summary>
        internal string LastRawResponse { get; private set; }

        /// <summary>
        /// Uses the production API base, the default per-user cache path and the system UTC clock.
        /// </summary>
        public ObvaRiaLicenseProvider()
            : this(ApiBaseUrl, GetDefaultCachePath(), null)
        {
        }

        internal ObvaRiaLicenseProvider(string apiBase, string cachePath, Func<DateTime> utcNow)
        {
            // Trailing slashes are removed because BuildEndpointUrl inserts exactly one. A base
            // written with or without a final slash therefore yields the same endpoint URLs.
            _apiBase = (apiBase ?? string.Empty).TrimEnd('/');
            _cachePath = cachePath;
            // Defaults to DateTime.UtcNow. Stored timestamps are compared against this value, so a
            // test clock must also return UTC.
            _utcNow = utcNow ?? new Func<DateTime>(() => DateTime.UtcNow);
        }

        // ------------------------------------------------------------------
        // Public licensing operations
        // ------------------------------------------------------------------

        public bool IsEntitled()
        {
            // Any exception, whether from the network, the registry or the cache file, makes the
            // answer false instead of reaching the caller.
            try
            {
                lock (_sync)
                {
                    // Null covers no file, an undecodable or rejected file, and a cache already
                    // cleared in this session.
                    LicenseCache cache = GetOrLoadCache();
                    if (cache == null)
                        return false;

                    DateTime nowUtc = _utcNow();
                    // Rollback guard. With MaxTimeTravelHours at -6, a record last validated 7
                    // hours in the future gives -7 < -6 and is denied. One validated 5 hours ahead
                    // gives -5 and is tolerated.
                    if ((nowUtc - cache.LastValidatedUtc).TotalHours < MaxTimeTravelHours)
                        return false;

                    // The server is contacted only when the record is at least 24 hours old.
                    // Younger records are judged from the cache alone, so frequent calls do not
                    // each cause an HTTP request.
                    if ((nowUtc - cache.LastValidatedUtc).TotalHours >= RevalidateIntervalHours)
                    {
                        bool serverSaysValid;
                        string serverError;
                        bool instanceGone;
                        bool unexpected;
                        // A successful verdict has already folded the server's status and expiry
                        // into this same cache object and reset LastValidatedUtc, and the checks
                        // below see those changes. A failed call leaves the record and its old
                        // timestamp as they were. The early return on instanceGone matters because
                        // the local variable still points at the cleared record.
                        TryRefreshFromServer(cache, out serverSaysValid, out serverError, out instanceGone, out unexpected);
                        if (instanceGone)
                            return false;
                    }

                    // Requires status "active" (ignoring case) and, if an expiry exists, one
                    // strictly later than now.
                    if (!IsCacheEntitled(cache, nowUtc))
                        return false;
                    // After a fresh verdict the age is near zero, so this test only bites when the
                    // server could not be reached. Example: a record validated 15 days ago with no
                    // reachable server gives 15 > 14 and is denied.
                    return (nowUtc - cache.LastValidatedUtc).TotalDays <= OfflineGraceDays;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public LicenseStatus Activate(string key)
        {
            // Cleared before the input is checked, so a stale message from an earlier call is
            // never shown with this result.
            LastActionMessage = null;
            try
            {
                // Whitespace around a pasted key is removed before both the empty check and the
                // server request.
                key = (key ?? string.Empty).Trim();
                if (key.Length == 0)
                {
                    LastActionMessage = "Please enter a license key.";
                    return LicenseStatus.Invalid;
                }
                lock (_sync)
                {
                    // StartTrial calls the same method with isTrial set, so both paths share the
                    // activate request and the saving logic.
                    return ActivateKeyLocked(key, false);
                }
            }
            catch (Exception activateError)
            {
                // The exception text is shown to the user. The method still returns a status
                // instead of throwing.
                LastActionMessage = "Unexpected failure during activation: " + activateError.Message;
                return LicenseStatus.Error;
            }
        }

        /// <summary>Lock held by callers. If this machine already holds the
        /// same key, that activation is released first so that re-activating
        /// does not use up a second slot.</summary>
        private LicenseStatus ActivateKeyLocked(string key, bool isTrial)
        {
            // The existing record is compared with the new key ignoring case. A record for a
            // different key is left in place until SaveCache below replaces it after a successful
            // activation.
            LicenseCache existing = GetOrLoadCache();
            if (existing != null &&
                string.Equals(existing.LicenseKey, key, StringComparison.OrdinalIgnoreCase) &&
                existing.InstanceId.Length > 0)
            {
                string deactivateError;
                // The outcome and error text of the release are ignored, so activation goes ahead
                // whether or not the release succeeded.
                TryDeactivateInstance(existing.LicenseKey, existing.InstanceId, out deactivateError);
            }

            // The machine fingerprint is sent as the instance name. The instance id returned in
            // the reply is what later validate and deactivate calls send.
            Dictionary<string, string> form = new Dictionary<string, string>
            {
                { "license_key", key },
                { "instance_name", GetMachineFingerprint() }
            };

            // Disposing the CallResult frees the parsed JsonDocument, so every read of root must
            // finish inside this block.
            using (CallResult call = PostLicenseRequest("activate", form))
            {
                switch (call.Outcome)
                {
                    case CallOutcome.TransportFailure:
                        // The TLS flag was set by the request just made, so the message describes
                        // this attempt only.
                        LastActionMessage = _lastTransportFailureWasTls ? ServerUnreachableTlsMessage : ServerUnreachableMessage;
                        return LicenseStatus.Error;
                    case CallOutcome.ServiceUnavailable:
                        LastActionMessage = ServerUnreachableMessage;
                        return LicenseStatus.Error;
                    case CallOutcome.UnexpectedResponse:
                        LastActionMessage = UnexpectedResponseMessage;
                        return LicenseStatus.Error;
                    default:
                        // Reached only for CallOutcome.Verdict, which means HTTP 200 with a JSON
                        // object body.
                        JsonElement root = call.Document.RootElement;
                        // A missing or non-boolean "activated" field counts as false, so only a
                        // literal JSON true goes on to save a record.
                        if (!GetBool(root, "activated"))
                        {
                            LastActionMessage = GetString(root, "error") ?? "The license key could not be activated.";
                            // A reply whose license_key status is "expired" gives Expired. Any
                            // other rejection gives Invalid.
                            return ClassifyRejectedKey(root);
                        }
                        // If the reply has no license_key.status, the record defaults to "active".
                        // A missing instance id is stored as empty, and DeserializeCache rejects
                        // such a record when it is next loaded from disk.
                        LicenseCache cache = BuildCacheFromResponse(root, key);
                        cache.IsTrial = isTrial;
                        // This timestamp starts both the 24-hour revalidation window and the
                        // 14-day grace window.
                        cache.LastValidatedUtc = _utcNow();
                        SaveCache(cache);
                        // The record is saved even for a key that is already lapsed. The result is
                        // Expired whenever IsCacheEntitled fails, which includes a non-"active"
                        // status as well as a past expiry.
                        return IsCacheEntitled(cache, _utcNow()) ? LicenseStatus.Valid : LicenseStatus.Expired;
                }
            }
        }

        /// <summary>
        /// Asks the server for a trial bound to this machine's fingerprint. No key is sent, so the
        /// server decides eligibility from the machine identity alone.
        /// </summary>
        public LicenseStatus StartTrial()
        {
            LastActionMessage = null;
            try
            {
                lock (_sync)
                {
                    Dictionary<string, string> form = new Dictionary<string, string>
                    {
                        { "instance_name", GetMachineFingerprint() }
                    };

                    using (CallResult call = PostLicenseRequest("trial", form))
                    {
                        switch (call.Outcome)
                        {
                            case CallOutcome.TransportFailure:
                                LastActionMessage = _lastTransportFailureWasTls ? ServerUnreachableTlsMessage : ServerUnreachableMessage;
                                return LicenseStatus.Error;
                            case CallOutcome.ServiceUnavailable:
                                LastActionMessage = ServerUnreachableMessage;
                                return LicenseStatus.Error;
                            case CallOutcome.UnexpectedResponse:
                                LastActionMessage = UnexpectedResponseMessage;
                                return LicenseStatus.Error;
                            default:
                                JsonElement root = call.Document.RootElement;
                                string error = GetString(root, "error");
                                // Any of three boolean fields counts as a grant. A non-null error
                                // string still overrides all of them in the check below.
                                bool granted = GetBool(root, "granted") || GetBool(root, "activated") || GetBool(root, "trial_started");
                                // Example: {"granted":true,"error":"x"} is refused with message x,
                                // because a grant also requires no error text.
                                if (!granted || error != null)
                                {
                                    LastActionMessage = error ?? "The free trial could not be started.";
                                    LicenseLog.Line("[trial] refused by server: " + (error ?? "<no error text>"));
                                    return LicenseStatus.Invalid;
                                }

                                // The key is looked for first at license_key.key, then at the
                                // top-level license_key_string, then at key.
                                string grantedKey = null;
                                JsonElement licenseKey;
                                if (root.TryGetProperty("license_key", out licenseKey) && licenseKey.ValueKind == JsonValueKind.Object)
                                    grantedKey = GetString(licenseKey, "key");
                                if (string.IsNullOrWhiteSpace(grantedKey))
                                    grantedKey = GetString(root, "license_key_string") ?? GetString(root, "key");

                                // No record is saved without a key, because every later validate
                                // and deactivate call has to send it.
                                if (string.IsNullOrWhiteSpace(grantedKey))
                                {
                                    LicenseLog.Line("[trial] DEFECT: server reported a GRANT but the response carries no license_key.key — the trial cannot be persisted or re-validated. Raw response head: " + Head(LastRawResponse, 400));
                                    LastActionMessage = "The free trial could not be completed because the licence server's response was incomplete. Please contact support at " +
                                                        SupportEmail + " — this is a server-side problem, not a problem with your computer.";
                                    return LicenseStatus.Error;
                                }

                                JsonElement instance;
                                bool hasInstanceId = root.TryGetProperty("instance", out instance) &&
                                                     instance.ValueKind == JsonValueKind.Object &&
                                                     !string.IsNullOrWhiteSpace(GetString(instance, "id"));
                                // A record without an instance id would be rejected when reloaded
                                // and could not be validated. In that case the granted key goes
                                // through the normal activate call instead, marked as a trial.
                                if (!hasInstanceId)
                                {
                                    LicenseLog.Line("[trial] grant carried no instance.id — activating the granted key.");
                                    LicenseStatus activated = ActivateKeyLocked(grantedKey.Trim(), true);
                                    // On success, the message left by the activate path is
                                    // dropped. On failure it is kept to explain the result.
                                    if (activated == LicenseStatus.Valid)
                                        LastActionMessage = null;
                                    return activated;
                                }

                                // With an instance id present, the trial reply itself serves as
                                // the activation and is stored directly, without a separate
                                // activate call.
                                LicenseCache cache = BuildCacheFromResponse(root, grantedKey.Trim());
                                cache.IsTrial = true;
                                cache.LastValidatedUtc = _utcNow();
                                SaveCache(cache);
                                LicenseLog.Line("[trial] granted: key " + MaskKey(cache.LicenseKey) + ", expires " +
                                                (cache.ExpiresAtUtc.HasValue
                                                    ? cache.ExpiresAtUtc.Value.ToString("o", CultureInfo.InvariantCulture)
                                                    : "<none>"));
                                // Reports Expired rather than Valid if the granted record is
                                // already not "active" or its expiry is not in the future.
                                return IsCacheEntitled(cache, _utcNow()) ? LicenseStatus.Valid : LicenseStatus.Expired;
                        }
                    }
                }
            }
            catch (Exception trialError)
            {
                // Logs the exception chain before turning it into an Error status and a user
                // message.
                LicenseLog.Chain("[trial] unexpected failure", trialError);
                LastActionMessage = "Unexpected failure while starting the free trial: " + trialError.Message;
                return LicenseStatus.Error;
            }
        }

        /// <summary>
        /// Unlike IsEntitled, this always contacts the server when a record exists, whatever the
        /// record's age.
        /// </summary>
        public LicenseStatus Validate()
        {
            LastActionMessage = null;
            try
            {
                lock (_sync)
                {
                    LicenseCache cache = GetOrLoadCache();
                    if (cache == null)
                    {
                        LastActionMessage = "No license is activated on this machine.";
                        return LicenseStatus.NotActivated;
                    }

                    bool serverSaysValid;
                    string serverError;
                    bool instanceGone;
                    bool unexpected;
                    // False means no verdict was obtained: a transport failure, an HTTP 5xx or an
                    // unexpected reply. The cached record has not been changed.
                    if (!TryRefreshFromServer(cache, out serverSaysValid, out serverError, out instanceGone, out unexpected))
                    {
                        DateTime nowUtc = _utcNow();
                        // Same grace test as IsEntitled: active status, no past expiry, and
                        // validated within the last 14 days.
                        bool graceHolds = IsCacheEntitled(cache, nowUtc) &&
                                          (nowUtc - cache.LastValidatedUtc).TotalDays <= OfflineGraceDays;
                        // An unexpected reply gets the support message instead of the unreachable
                        // one, because the server did answer.
                        if (unexpected)
                        {
                            LastActionMessage = UnexpectedResponseMessage +
                                                (graceHolds ? " Your current activation continues to work meanwhile." : string.Empty);
                        }
                        else
                        {
                            LastActionMessage = (graceHolds
                                                    ? "License server unreachable — running on the offline grace window."
                                                    : "License server unreachable and the offline grace window has lapsed.") +
                                                (_lastTransportFailureWasTls
                                                    ? " This may be a security-protocol (TLS) problem on this computer — please contact support at " + SupportEmail + "."
                                                    : string.Empty);
                        }
                        // Without a verdict the caller still gets OfflineGrace while grace holds,
                        // and Error otherwise.
                        return graceHolds ? LicenseStatus.OfflineGrace : LicenseStatus.Error;
                    }

                    // The cache has already been cleared inside TryRefreshFromServer.
                    if (instanceGone)
                    {
                        LastActionMessage = ReactivateMessage;
                        return LicenseStatus.NotActivated;
                    }
                    // Valid follows the server's flag alone. The cached expiry is not checked
                    // again here.
                    if (serverSaysValid)
                        return LicenseStatus.Valid;

                    // The status was reconciled from the verdict just received, so "expired" here
                    // reflects the server's answer. Any other non-valid outcome gives Invalid.
                    LastActionMessage = serverError ?? "The license is no longer valid.";
                    return string.Equals(cache.Status, "expired", StringComparison.OrdinalIgnoreCase)
                        ? LicenseStatus.Expired
                        : LicenseStatus.Invalid;
                }
            }
            catch (Exception validateError)
            {
                LastActionMessage = "Unexpected failure during validation: " + validateError.Message;
                return LicenseStatus.Error;
            }
        }

        /// <summary>
        /// Clears the local record whether or not the server confirmed the release. The return
        /// value reports only the server's confirmation.
        /// </summary>
        public bool Deactivate()
        {
            LastActionMessage = null;
            try
            {
                lock (_sync)
                {
                    LicenseCache cache = GetOrLoadCache();
                    if (cache == null)
                    {
                        LastActionMessage = "No license is activated on this machine.";
                        return false;
                    }

                    string error;
                    // The error text, when any, comes from a verdict or from an unexpected reply.
                    // Transport and 5xx failures leave it null.
                    bool released = TryDeactivateInstance(cache.LicenseKey, cache.InstanceId, out error);
                    // Cleared unconditionally, so the machine stops being entitled at once, even
                    // offline.
                    ClearCache("user ran Deactivate (server release " +
                               (released ? "confirmed" : "not confirmed — slot frees on next validation") + ").");
                    if (!released)
                    {
                        // A server-supplied error is preferred. The generic text covers transport
                        // and 5xx failures, which leave no error text.
                        LastActionMessage = error ??
                            "Local activation cleared, but the license server could not be reached to free the activation slot. It will free up when the subscription is next validated.";
                    }
                    return released;
                }
            }
            catch (Exception deactivateError)
            {
                LastActionMessage = "Unexpected failure during deactivation: " + deactivateError.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds a display snapshot purely from the cached record and never contacts the server.
        /// </summary>
        public LicenseSnapshot GetSnapshot()
        {
            try
            {
                lock (_sync)
                {
                    LicenseCache cache = GetOrLoadCache();
                    if (cache == null)
                        return new LicenseSnapshot(LicenseStatus.NotActivated, null, null, null, null, null, false);

                    DateTime nowUtc = _utcNow();
                    LicenseStatus status;
                    // Order matters. "disabled" is checked before expiry, so a disabled record
                    // with a past expiry reports Invalid. A past expiry or an "expired" status
                    // outranks every other status.
                    if (string.Equals(cache.Status, "disabled", StringComparison.OrdinalIgnoreCase))
                        status = LicenseStatus.Invalid;
                    else if (string.Equals(cache.Status, "expired", StringComparison.OrdinalIgnoreCase) ||
                             (cache.ExpiresAtUtc.HasValue && cache.ExpiresAtUtc.Value <= nowUtc))
                        status = LicenseStatus.Expired;
                    else if (!string.Equals(cache.Status, "active", StringComparison.OrdinalIgnoreCase))
                        status = LicenseStatus.Invalid;
                    else if ((nowUtc - cache.LastValidatedUtc).TotalDays > OfflineGraceDays)
                        status = LicenseStatus.OfflineGrace;
                    else
                        status = LicenseStatus.Valid;

                    // The key is masked before it leaves the class. The full key stays only in the
                    // cache.
                    return new LicenseSnapshot(status, MaskKey(cache.LicenseKey), cache.ExpiresAtUtc,
                                               cache.ActivationUsage, cache.ActivationLimit,
                                               cache.LastValidatedUtc, cache.IsTrial);
                }
            }
            catch (Exception)
            {
                // The error snapshot carries no details, so callers cannot tell a corrupt file
                // from any other exception.
                return new LicenseSnapshot(LicenseStatus.Error, null, null, null, null, null, false);
            }
        }

        // ------------------------------------------------------------------
        // Server verdicts
        // ------------------------------------------------------------------

        /// <summary>Returns false when no verdict was obtained (the cache is
        /// untouched). Returns true on a verdict. In that case the cache is
        /// either cleared ("Instance not found.") or reconciled and saved.</summary>
        private bool TryRefreshFromServer(LicenseCache cache, out bool serverSaysValid, out string serverError,
                                          out bool instanceGone, out bool unexpected)
        {
            // All outputs are set first so that every return path leaves them defined.
            serverSaysValid = false;
            serverError = null;
            instanceGone = false;
            unexpected = false;

            // Both values come from the cached record. An empty instance id is sent as is, and the
            // server's answer decides.
            Dictionary<string, string> form = new Dictionary<string, string>
            {
                { "license_key", cache.LicenseKey },
                { "instance_id", cache.InstanceId }
            };

            using (CallResult call = PostLicenseRequest("validate", form))
            {
                // Unexpected is set only for a non-verdict reply that actually arrived. Transport
                // failures and 5xx replies leave it false, and Validate uses this to choose its
                // message.
                if (call.Outcome != CallOutcome.Verdict)
                {
                    unexpected = call.Outcome == CallOutcome.UnexpectedResponse;
                    return false;
                }

                JsonElement root = call.Document.RootElement;
                serverSaysValid = GetBool(root, "valid");
                serverError = GetString(root, "error");
                // Clearing needs valid false together with an exact, case-sensitive error match. A
                // valid reply carrying that text, or the same text in other casing, does not
                // clear.
                if (!serverSaysValid && string.Equals(serverError, InstanceNotFoundError, StringComparison.Ordinal))
                {
                    instanceGone = true;
                    ClearCache("server verdict HTTP 200 'Instance not found.' — this machine's activation no longer exists server-side (the ONLY server answer that clears a cache).");
                    return true;
                }

                JsonElement licenseKey;
                // A verdict without a license_key object still counts. Only the timestamp moves,
                // and the old status and expiry are kept.
                if (root.TryGetProperty("license_key", out licenseKey) && licenseKey.ValueKind == JsonValueKind.Object)
                    ApplyLicenseKeyObject(cache, licenseKey);
                // Any verdict, valid or not, restarts the revalidation and grace windows.
                cache.LastValidatedUtc = _utcNow();
                SaveCache(cache);
                return true;
            }
        }

        /// <summary>
        /// Returns true only for a verdict containing "deactivated": true. The error output holds
        /// the server's text, the unexpected-reply message, or null for transport and 5xx failures.
        /// </summary>
        private bool TryDeactivateInstance(string licenseKey, string instanceId, out string error)
        {
            error = null;
            Dictionary<string, string> form = new Dictionary<string, string>
            {
                { "license_key", licenseKey },
                { "instance_id", instanceId }
            };

            using (CallResult call = PostLicenseRequest("deactivate", form))
            {
                switch (call.Outcome)
                {
                    case CallOutcome.TransportFailure:
                    case CallOutcome.ServiceUnavailable:
                        return false;
                    case CallOutcome.UnexpectedResponse:
                        error = UnexpectedResponseMessage;
                        return false;
                    default:
                        // The server's error text is passed out even when deactivated is true, so
                        // callers should not treat a non-null error as failure.
                        error = GetString(call.Document.RootElement, "error");
                        return GetBool(call.Document.RootElement, "deactivated");
                }
            }
        }

        // ------------------------------------------------------------------
        // HTTP — UTF-8, explicit Accept/User-Agent, timeout, .php endpoints
        // ------------------------------------------------------------------
        private static readonly HttpClient _http = CreateClient();

        /// <summary>
        /// One client is shared by every instance for the life of the process, so its handler,
        /// timeout and headers are fixed once.
        /// </summary>
        private static HttpClient CreateClient()
        {
            // Redirects are disabled: a 3xx answer is never followed and is
            // not a verdict.
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false };
            HttpClient client = new HttpClient(handler);   // UTF-8 string methods below
            // A request that takes longer than 15 seconds throws. PostLicenseRequest catches this
            // as a transport failure and does not retry it unless it is classified as a TLS
            // handshake failure.
            client.Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds);
            // Asks for JSON. TryParseJsonObject still decides whether the body can serve as a
            // verdict.
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            client.DefaultRequestHeaders.UserAgent.ParseAdd("CivilBatchSuite/2.0");
            return client;
        }

        /// <summary>Outcome taxonomy of one POST to a verdict endpoint.</summary>
        private enum CallOutcome
        {
            /// <summary>No reply (network, timeout, DNS, refused, TLS). Never
            /// clears the cache; never blocks while grace holds.</summary>
            TransportFailure,
            /// <summary>A reply below HTTP 500 that is not HTTP 200 with a JSON
            /// object body. Not a verdict; never clears the cache.</summary>
            UnexpectedResponse,
            /// <summary>HTTP 200 and a clean JSON object verdict — an
            /// authoritative decision (valid or not).</summary>
            Verdict,
            /// <summary>HTTP 5xx. Treated as not reached; grace applies.</summary>
            ServiceUnavailable
        }

        /// <summary>
        /// Holds one request's outcome. Document is set only for Verdict, and Dispose releases it,
        /// so every caller wraps the result in using.
        /// </summary>
        private sealed class CallResult : IDisposable
        {
            public CallOutcome Outcome;
            public JsonDocument Document;
            /// <summary>
            /// Filled by SendOnce through an out argument whenever a reply arrives. It stays 0
            /// after a transport failure.
            /// </summary>
            public int HttpStatus;

            public void Dispose()
            {
                if (Document != null) Document.Dispose();
            }
        }

        /// <summary>POST one application/x-www-form-urlencoded request. After
        /// a TLS handshake failure the request is retried once if TLS 1.2 could
        /// be enabled. HTTP 200 with a clean JSON object is a verdict. HTTP 5xx
        /// is service-unavailable. Anything else is an unexpected response, and
        /// a body preview is logged.</summary>
        private CallResult PostLicenseRequest(string endpoint, System.Collections.Generic.Dictionary<string, string> form)
        {
            string url = BuildEndpointUrl(endpoint);
            // Starts as TransportFailure, so every exception path can return the result without
            // setting the outcome again.
            CallResult result = new CallResult { Outcome = CallOutcome.TransportFailure };
            // Reset before each request so that a flag from an earlier call does not affect this
            // call's message.
            _lastTransportFailureWasTls = false;
            // Runs before the first attempt of every request, not only after a failure.
            TlsHardening.EnsureModernTlsEnabled("[license]");

            string rawBody = null;
            // At most two attempts. SendOnce never returns null, so any reply that arrives ends
            // the loop.
            for (int attempt = 1; attempt <= 2 && rawBody == null; attempt++)
            {
                try
                {
                    rawBody = SendOnce(url, form, out result.HttpStatus);
                }
                catch (Exception transportError)
                {
                    // Only handshake failures set the TLS flag and may earn a retry. Every other
                    // exception returns at once.
                    if (TlsHardening.IsTlsHandshakeFailure(transportError))
                    {
                        _lastTransportFailureWasTls = true;
                        LicenseLog.Line("[license] " + endpoint + ": TLS/handshake failure — protocol set was '" +
                                        TlsHardening.DescribeCurrentProtocols() + "' — " +
                                        transportError.GetType().Name + ": " + transportError.Message);
                        // The second attempt happens only after a first-attempt handshake failure
                        // and only if TLS 1.2 could be enabled. A failure on the second attempt
                        // returns immediately.
                        if (attempt == 1 && TlsHardening.TryEnableTls12ForRetry(transportError, "[license]"))
                            continue;
                        return result;
                    }
                    // Timeouts, refused connections and DNS errors are logged and never retried.
                    LicenseLog.Line("[license] " + endpoint + ": transport failure — " + transportError.GetType().Name + ": " + transportError.Message);
                    return result;
                }
            }

            // A body arrived, so a TLS failure on the first attempt no longer applies to this
            // request's result.
            _lastTransportFailureWasTls = false;
            LastRawResponse = rawBody;
            int httpStatus = result.HttpStatus;
            // The body is parsed before the status is checked, so the document is disposed
            // explicitly on each non-verdict path.
            JsonDocument document = TryParseJsonObject(rawBody);
            // Example: HTTP 200 with the body "[]" is not an object. Parsing returns null, and the
            // reply becomes UnexpectedResponse.
            if (httpStatus == 200 && document != null)
            {
                result.Outcome = CallOutcome.Verdict;
                result.Document = document;
                return result;
            }

            // Any status of 500 or more is ServiceUnavailable. 3xx, 4xx and non-JSON 200 replies
            // all fall through to UnexpectedResponse.
            if (httpStatus >= 500)
            {
                if (document != null) document.Dispose();
                result.Outcome = CallOutcome.ServiceUnavailable;
                LicenseLog.Line("[license] " + endpoint + ": HTTP " + httpStatus + " — service unavailable, treating as not reached (grace applies)");
                return result;
            }

            if (document != null) document.Dispose();
            result.Outcome = CallOutcome.UnexpectedResponse;
            LicenseLog.Line("[license] " + endpoint + ": HTTP " + httpStatus + " from " + url +
                            " — undocumented shape, NOT a verdict. Body[" + (rawBody != null ? rawBody.Length : 0) +
                            " bytes] head: " + Head(rawBody, 200));
            return result;
        }

        /// <summary>Each endpoint is a PHP file directly under the API base.</summary>
        private string BuildEndpointUrl(string endpoint)
        {
            // Example: endpoint "validate" becomes the trimmed base followed by "/validate.php".
            return _apiBase + "/" + endpoint + ".php";
        }

        private static string SendOnce(string url, System.Collections.Generic.Dictionary<string, string> form, out int httpStatus)
        {
            // The form is URL-encoded. The call blocks the calling thread, while it holds _sync,
            // until the reply and its body have been read.
            using (FormUrlEncodedContent content = new FormUrlEncodedContent(form))
            using (HttpResponseMessage response = _http.PostAsync(url, content).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                httpStatus = (int)response.StatusCode;
                string body = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // A null body is turned into an empty string, so the retry loop in
                // PostLicenseRequest ends after any reply.
                return body ?? string.Empty;
            }
        }

        /// <summary>Compact one-line body preview for the diagnostic log
        /// (whitespace collapsed, capped).</summary>
        private static string Head(string body, int max)
        {
            if (string.IsNullOrEmpty(body)) return "<empty>";
            // Example: "a\n   b" becomes "a b". Text longer than max is cut to max characters and
            // an ellipsis is added.
            string compact = Regex.Replace(body, @"\s+", " ").Trim();
            return compact.Length <= max ? compact : compact.Substring(0, max) + "…";
        }

        /// <summary>Parse a body as a single JSON object. On failure, return
        /// null, so the caller does not treat the reply as a verdict.</summary>
        private static JsonDocument TryParseJsonObject(string body)
        {
            // Empty or whitespace-only bodies return null without parsing.
            if (string.IsNullOrWhiteSpace(body)) return null;
            JsonDocument document = null;
            try
            {
                document = JsonDocument.Parse(body);
                // Arrays and scalar values are disposed and rejected, so only a JSON object can
                // become a verdict.
                if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
                document.Dispose();
                return null;
            }
            catch (Exception)
            {
                if (document != null) document.Dispose();
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Machine identity
        // ------------------------------------------------------------------

        internal static string GetMachineFingerprint()
        {
            string machineGuid;
            try
            {
                // The 64-bit registry view is opened explicitly, so 32-bit and 64-bit processes
                // read the same value.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey crypto = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // A missing subkey, or a value that is not a string, gives an empty string.
                    machineGuid = crypto == null ? string.Empty : (crypto.GetValue("MachineGuid") as string ?? string.Empty);
                }
            }
            catch (Exception)
            {
                machineGuid = string.Empty;
            }

            // The machine name is hashed instead when the registry value is missing or blank, so
            // the fingerprint changes if the computer is renamed.
            if (string.IsNullOrWhiteSpace(machineGuid))
            {
                // Last-resort stable token: machine name.
                machineGuid = Environment.MachineName;
            }

            // Example: SHA-256 produces 32 bytes (64 hex characters). The loop appends two
            // characters per byte and stops after 20 bytes, at 40 characters, giving the prefix, a
            // dash and 40 lowercase hex digits.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(machineGuid));
                StringBuilder sb = new StringBuilder(40);
                for (int i = 0; i < hash.Length && sb.Length < 40; i++)
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return FingerprintPrefix + "-" + sb.ToString();
            }
        }

        // ------------------------------------------------------------------
        // Entitlement decision logic
        // ------------------------------------------------------------------

        private static bool IsCacheEntitled(LicenseCache cache, DateTime nowUtc)
        {
            // The status comparison ignores case. A blank status, which a record loaded from disk
            // can have, fails.
            if (!string.Equals(cache.Status, "active", StringComparison.OrdinalIgnoreCase))
                return false;
            // An expiry equal to now already denies. A null expiry means no end date.
            if (cache.ExpiresAtUtc.HasValue && cache.ExpiresAtUtc.Value <= nowUtc)
                return false;
            return true;
        }

        /// <summary>
        /// Classifies a rejected key: an expired license_key status is reported
        /// as Expired, everything else as Invalid.
        /// </summary>
        private static LicenseStatus ClassifyRejectedKey(JsonElement root)
        {
            JsonElement licenseKey;
            // Reads the server field "status" through the KeyStatus constant, which has the same
            // text as the cache payload key.
            if (root.TryGetProperty("license_key", out licenseKey) &&
                licenseKey.ValueKind == JsonValueKind.Object &&
                string.Equals(GetString(licenseKey, KeyStatus), "expired", StringComparison.OrdinalIgnoreCase))
            {
                return LicenseStatus.Expired;
            }
            return LicenseStatus.Invalid;
        }

        /// <summary>Populate a cache from an activate/trial response document.</summary>
        private static LicenseCache BuildCacheFromResponse(JsonElement root, string key)
        {
            // The key passed in is stored, not any key echoed in the reply.
            LicenseCache cache = new LicenseCache { LicenseKey = key };
            JsonElement licenseKey;
            if (root.TryGetProperty("license_key", out licenseKey) && licenseKey.ValueKind == JsonValueKind.Object)
                ApplyLicenseKeyObject(cache, licenseKey);
            JsonElement instance;
            if (root.TryGetProperty("instance", out instance) && instance.ValueKind == JsonValueKind.Object)
                cache.InstanceId = GetString(instance, "id") ?? string.Empty;
            // Falls back to "active" only when the reply gave no usable status.
            if (string.IsNullOrWhiteSpace(cache.Status))
                cache.Status = "active";
            return cache;
        }

        /// <summary>Fold a response license_key object into the cache
        /// (validate-response reconciliation + activate enrichment).</summary>
        private static void ApplyLicenseKeyObject(LicenseCache cache, JsonElement licenseKey)
        {
            // Status, limit and usage keep their previous values when the field is absent or has
            // the wrong JSON type.
            cache.Status = GetString(licenseKey, KeyStatus) ?? cache.Status;
            // Expiry is always overwritten. An absent, null or unparseable expires_at clears it,
            // and IsCacheEntitled then reads the record as having no end date.
            cache.ExpiresAtUtc = ParseServerTimestamp(GetString(licenseKey, "expires_at"));
            cache.ActivationLimit = GetInt(licenseKey, "activation_limit") ?? cache.ActivationLimit;
            cache.ActivationUsage = GetInt(licenseKey, "activation_usage") ?? cache.ActivationUsage;
        }

        /// <summary>Server timestamps are parsed as invariant text, assumed to
        /// be UTC and normalised to UTC. Unparseable text yields null and never
        /// throws.</summary>
        private static DateTime? ParseServerTimestamp(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            DateTime parsed;
            // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal converts
            // text that has one. Example: 02:00 at offset +02:00 becomes 00:00 with
            // DateTimeKind.Utc.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                  out parsed))
            {
                return parsed;
            }
            return null;
        }

        private static bool GetBool(JsonElement obj, string name)
        {
            JsonElement element;
            // Only JSON true counts. The string "true" or the number 1 reads as false.
            return obj.ValueKind == JsonValueKind.Object &&
                   obj.TryGetProperty(name, out element) &&
                   element.ValueKind == JsonValueKind.True;
        }

        private static string GetString(JsonElement obj, string name)
        {
            JsonElement element;
            // Non-string values, including numbers and null, give null.
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out element) ||
                element.ValueKind != JsonValueKind.String)
                return null;
            return element.GetString();
        }

        private static int? GetInt(JsonElement obj, string name)
        {
            JsonElement element;
            int value;
            // Fractional or out-of-range numbers fail TryGetInt32 and give null.
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out element) ||
                element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out value))
                return null;
            return value;
        }

        // ------------------------------------------------------------------
        // Obfuscated local cache — ONE persisted JSON document (round-trip)
        // ------------------------------------------------------------------

        private sealed class LicenseCache
        {
            /// <summary>
            /// Null means no end date.
            /// </summary>
            public DateTime? ExpiresAtUtc { get; set; }
            /// <summary>
            /// Compared against the injected clock for the revalidation, grace and rollback checks.
            /// </summary>
            public DateTime LastValidatedUtc { get; set; }
            public int? ActivationLimit { get; set; }
            public int? ActivationUsage { get; set; }
            public bool IsTrial { get; set; }
            /// <summary>
            /// These three default to empty so that serialization never writes null for them.
            /// </summary>
            public string LicenseKey { get; set; } = string.Empty;
            public string InstanceId { get; set; } = string.Empty;
            public string Status { get; set; } = string.Empty;
        }

        private static string GetDefaultCachePath()
        {
            // Roaming application data is per user, so each user account keeps a separate record.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CivilBatchSuite", "license.dat");
        }

        /// <summary>Display-safe key: keys longer than eight characters keep
        /// only their first and last four.</summary>
        private static string MaskKey(string key)
        {
            // Null or empty gives null. Example: the 12-character key ABCD1234WXYZ becomes
            // ABCD…WXYZ, while a key of 8 characters or fewer is returned whole.
            if (string.IsNullOrEmpty(key))
                return null;
            if (key.Length <= 8)
                return key;
            return key.Substring(0, 4) + "…" + key.Substring(key.Length - 4);
        }

        /// <summary>Lock held by callers. The cache is loaded once. A missing,
        /// undecodable or rejected file is logged and yields null.</summary>
        private LicenseCache GetOrLoadCache()
        {
            // After the first call, the remembered result is returned. A file written by another
            // process is not seen until this instance saves or clears its own cache.
            if (_cacheLoaded)
                return _cache;

            // Marked as loaded before reading, so a failure below is remembered instead of retried
            // on every call.
            _cacheLoaded = true;
            _cache = null;
            try
            {
                if (!File.Exists(_cachePath))
                {
                    LicenseLog.Line("[license-cache] load: no file (never activated on this machine, or cleared).");
                    return null;
                }
                string obfuscated = File.ReadAllText(_cachePath);
                // An empty result covers an empty file as well as invalid Base64.
                string json = Deobfuscate(obfuscated);
                if (json.Length == 0)
                {
                    LicenseLog.Line("[license-cache] load REJECTED: file exists but did not decode (empty/garbled payload).");
                    return null;
                }
                string rejectReason;
                LicenseCache cache = DeserializeCache(json, out rejectReason);
                if (cache == null)
                {
                    LicenseLog.Line("[license-cache] load REJECTED: " + rejectReason);
                    return null;
                }
                // The log line masks the key, so the full key is not written to the log.
                LicenseLog.Line("[license-cache] load OK: key " + MaskKey(cache.LicenseKey) + ", status '" + cache.Status +
                                "'" + (cache.IsTrial ? " (trial)" : string.Empty) + ", last validated " +
                                cache.LastValidatedUtc.ToString("yyyy-MM-dd HH:mm:ss") + "Z.");
                _cache = cache;
                return _cache;
            }
            catch (Exception loadError)
            {
                LicenseLog.Line("[license-cache] load REJECTED: " + loadError.GetType().Name + ": " + loadError.Message);
                return null;
            }
        }

        private void SaveCache(LicenseCache cache)
        {
            // Memory is updated before the write, so the new record applies for this session even
            // if the file cannot be written.
            _cache = cache;
            _cacheLoaded = true;
            try
            {
                string directory = Path.GetDirectoryName(_cachePath);
                // Creates the folder on the first save. A bare file name has no directory part and
                // skips this step.
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(_cachePath, Obfuscate(SerializeCache(cache)));
                LicenseLog.Line("[license-cache] saved: key " + MaskKey(cache.LicenseKey) + ", last validated " +
                                cache.LastValidatedUtc.ToString("yyyy-MM-dd HH:mm:ss") + "Z.");
            }
            catch (Exception saveError)
            {
                // A cache write failure must not take the product down — the
                // session still holds the valid verdict in memory.
                LicenseLog.Line("[license-cache] save FAILED (session continues on memory copy): " +
                                saveError.GetType().Name + ": " + saveError.Message);
            }
        }

        /// <summary>Drops the in-memory and on-disk cache. It is called for the
        /// "Instance not found." verdict and for a user deactivation.</summary>
        private void ClearCache(string reason)
        {
            // _cacheLoaded stays true, so later calls see no licence without reading the disk
            // again.
            _cache = null;
            _cacheLoaded = true;
            LicenseLog.Line("[license-cache] CLEARED: " + reason);
            try
            {
                // The file is deleted after the in-memory cache has already been dropped, so a
                // failed delete does not restore entitlement in this session.
                if (File.Exists(_cachePath))
                    File.Delete(_cachePath);
            }
            catch (Exception)
            {
                // Best effort — an un-deleted cache file whose inner record is
                // gone simply reloads as "no license" next time.
            }
        }

        // ------------------------------------------------------------------
        // Cache payload serialization (the one canonical write path)
        // ------------------------------------------------------------------
        // Payload keys shared by the write and read paths.

        private static readonly string KeyLicenseKey = "licenseKey";
        /// <summary>
        /// Payload field names used by both writing and reading. Renaming one makes existing files
        /// lose that field on load, and a missing licenseKey, instanceId or lastValidatedUtc
        /// rejects the file.
        /// </summary>
        private static readonly string KeyInstanceId = "instanceId";
        /// <summary>
        /// Also used to read the "status" field of the server's license_key object.
        /// </summary>
        private static readonly string KeyStatus = "status";
        private static readonly string KeyExpiresAtUtc = "expiresAtUtc";
        private static readonly string KeyLastValidatedUtc = "lastValidatedUtc";
        private static readonly string KeyActivationLimit = "activationLimit";
        private static readonly string KeyActivationUsage = "activationUsage";
        private static readonly string KeyIsTrial = "isTrial";

        /// <summary>Serialize compactly (no indentation) and UTF-8 encode.</summary>
        private static string SerializeCache(LicenseCache cache)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false }))
                {
                    writer.WriteStartObject();
                    writer.WriteString(KeyLicenseKey, cache.LicenseKey);
                    writer.WriteString(KeyInstanceId, cache.InstanceId);
                    writer.WriteString(KeyStatus, cache.Status);
                    // Nullable fields are written as JSON null instead of being left out.
                    if (cache.ExpiresAtUtc.HasValue)
                        writer.WriteString(KeyExpiresAtUtc, cache.ExpiresAtUtc.Value.ToString("o", CultureInfo.InvariantCulture));
                    else
                        writer.WriteNull(KeyExpiresAtUtc);
                    // The round-trip "o" format keeps DateTimeKind. A UTC time ends in Z, so
                    // DeserializeCache reads it back as UTC.
                    writer.WriteString(KeyLastValidatedUtc, cache.LastValidatedUtc.ToString("o", CultureInfo.InvariantCulture));
                    if (cache.ActivationLimit.HasValue)
                        writer.WriteNumber(KeyActivationLimit, cache.ActivationLimit.Value);
                    else
                        writer.WriteNull(KeyActivationLimit);
                    if (cache.ActivationUsage.HasValue)
                        writer.WriteNumber(KeyActivationUsage, cache.ActivationUsage.Value);
                    else
                        writer.WriteNull(KeyActivationUsage);
                    writer.WriteBoolean(KeyIsTrial, cache.IsTrial);
                    writer.WriteEndObject();
                }
                // The writer is disposed before ToArray, which flushes its buffered output into
                // the stream.
                return Encoding.UTF8.GetString(buffer.ToArray());
            }
        }

        /// <summary>Parse + validate a cache payload. Bad payload returns null
        /// with a human-readable <paramref name="rejectReason"/>.</summary>
        private static LicenseCache DeserializeCache(string json, out string rejectReason)
        {
            rejectReason = null;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object)
                    {
                        rejectReason = "payload is not a JSON object.";
                        return null;
                    }

                    LicenseCache cache = new LicenseCache
                    {
                        LicenseKey = ReadString(root, KeyLicenseKey) ?? string.Empty,
                        InstanceId = ReadString(root, KeyInstanceId) ?? string.Empty,
                        Status = ReadString(root, KeyStatus) ?? string.Empty
                    };
                    // Records without a key or instance id are rejected, because validate and
                    // deactivate need both.
                    if (string.IsNullOrWhiteSpace(cache.LicenseKey) || string.IsNullOrWhiteSpace(cache.InstanceId))
                    {
                        rejectReason = "record has no license key / instance id (corrupted, or written by a build with broken persistence). Re-activation required once.";
                        return null;
                    }

                    // A present but malformed expiry makes DateTime.Parse throw, and the catch
                    // below then rejects the whole record.
                    string expires = ReadString(root, KeyExpiresAtUtc);
                    if (!string.IsNullOrEmpty(expires))
                        cache.ExpiresAtUtc = DateTime.Parse(expires, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

                    string lastValidated = ReadString(root, KeyLastValidatedUtc);
                    // A missing timestamp rejects the record instead of taking a default, so a
                    // record can never start with an unknown age.
                    if (string.IsNullOrEmpty(lastValidated))
                    {
                        rejectReason = "record has no last-validated timestamp.";
                        return null;
                    }
                    cache.LastValidatedUtc = DateTime.Parse(lastValidated, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

                    JsonElement number;
                    // GetInt32 throws on fractional or out-of-range numbers, which rejects the
                    // record. Values that are not numbers are simply skipped.
                    if (root.TryGetProperty(KeyActivationLimit, out number) && number.ValueKind == JsonValueKind.Number)
                        cache.ActivationLimit = number.GetInt32();
                    if (root.TryGetProperty(KeyActivationUsage, out number) && number.ValueKind == JsonValueKind.Number)
                        cache.ActivationUsage = number.GetInt32();

                    JsonElement flag;
                    // Only JSON true sets the flag. Any other value leaves it false.
                    if (root.TryGetProperty(KeyIsTrial, out flag) && flag.ValueKind == JsonValueKind.True)
                        cache.IsTrial = true;

                    return cache;
                }
            }
            catch (Exception parseError)
            {
                // Any parse or conversion exception becomes a rejection reason instead of
                // propagating.
                rejectReason = "unparseable payload — " + parseError.GetType().Name + ": " + parseError.Message;
                return null;
            }
        }

        private static string ReadString(JsonElement obj, string name)
        {
            JsonElement element;
            // Unlike GetString, this does not check that obj is an object. Callers pass the root
            // after it has been checked.
            if (!obj.TryGetProperty(name, out element) || element.ValueKind != JsonValueKind.String)
                return null;
            return element.GetString();
        }

        /// <summary>Test hook: writes a cache file through the same
        /// serialize and obfuscate path as SaveCache.</summary>
        internal static void RoundTripWrite(
            string path, string licenseKey, string instanceId, string status,
            string expiresIso, string validatedIso, int limit, int usage, bool isTrial)
        {
            // Every argument is used as given. A null or malformed expiresIso or validatedIso
            // makes DateTime.Parse throw, and the exception reaches the caller.
            LicenseCache cache = new LicenseCache
            {
                LicenseKey = licenseKey,
                InstanceId = instanceId,
                Status = status,
                ExpiresAtUtc = DateTime.Parse(expiresIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                LastValidatedUtc = DateTime.Parse(validatedIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                ActivationLimit = limit,
                ActivationUsage = usage,
                IsTrial = isTrial
            };
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // Bypasses SaveCache, so the in-memory state of any provider instance is not changed.
            File.WriteAllText(path, Obfuscate(SerializeCache(cache)));
        }

        /// <summary>Reads back and deserializes through the identical
        /// DeserializeCache code path. It returns "REJECTED: reason", or the
        /// round-tripped string fields joined by '|'.</summary>
        internal static string RoundTripRead(string path)
        {
            string json = Deobfuscate(File.ReadAllText(path));
            if (json.Length == 0) return "REJECTED: payload did not decode.";
            string rejectReason;
            LicenseCache cache = DeserializeCache(json, out rejectReason);
            if (cache == null) return "REJECTED: " + rejectReason;
            // The fields are joined in a fixed order. -1 stands for a missing limit or usage, and
            // an empty field stands for a missing expiry.
            return string.Join("|", new[]
            {
                cache.LicenseKey,
                cache.InstanceId,
                cache.Status,
                cache.ExpiresAtUtc.HasValue ? cache.ExpiresAtUtc.Value.ToString("o", CultureInfo.InvariantCulture) : string.Empty,
                cache.LastValidatedUtc.ToString("o", CultureInfo.InvariantCulture),
                cache.ActivationLimit.GetValueOrDefault(-1).ToString(CultureInfo.InvariantCulture),
                cache.ActivationUsage.GetValueOrDefault(-1).ToString(CultureInfo.InvariantCulture),
                cache.IsTrial ? "1" : "0"
            });
        }

        private static string Obfuscate(string plainText)
        {
            // Empty input gives empty output, which GetOrLoadCache treats as an undecodable file.
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;
            byte[] data = Encoding.UTF8.GetBytes(plainText);
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(data[i] ^ _obfuscationKey[i % _obfuscationKey.Length]);
            return Convert.ToBase64String(data);
        }

        private static string Deobfuscate(string obfuscatedBase64)
        {
            if (string.IsNullOrEmpty(obfuscatedBase64))
                return string.Empty;
            try
            {
                // Invalid Base64 throws and yields an empty string. Bytes that are not valid UTF-8
                // decode with replacement characters and then fail JSON parsing in
                // DeserializeCache.
                byte[] data = Convert.FromBase64String(obfuscatedBase64);
                for (int i = 0; i < data.Length; i++)
                    data[i] = (byte)(data[i] ^ _obfuscationKey[i % _obfuscationKey.Length]);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
