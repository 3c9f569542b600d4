using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace BatchAlignmentProfileTools.Core
{
    /// <summary>
    /// Autodesk App Store entitlement check, with the last successful check persisted in the
    /// registry so that an offline seat keeps working for <see cref="OfflineGraceDays"/> days.
    /// </summary>
    public static class EntitlementApi
    {
        /// <summary>
        /// Sent as the appid query parameter without escaping, so the value must stay URL-safe.
        /// </summary>
        private const string ApplicationGeneratedId = "YOUR_APP_ID";
        private const string PrimaryApiBaseUrl = "https://apps.exchange.autodesk.com/webservices/checkentitlement";
        private const string EntitlementRegistryPath = @"Software\BatchAlignmentProfileTools";
        private const string LastValidatedValueName = "LastValidated";
        private const int OfflineGraceDays = 14;
        // A stored timestamp more than 6 hours in the future is rejected; smaller skew is
        // tolerated as clock drift.
        private const double FutureDateToleranceHours = -6;
        /// <summary>
        /// Single-byte XOR key shared by the write and read paths. Changing it makes every stored
        /// timestamp unreadable, so users get no offline grace until the next successful live
        /// check.
        /// </summary>
        private const byte ObfuscationKey = 90;

        // Per-process memoization: the first call runs the full check, later calls in the same
        // session return the cached answer without network or registry access.
        private static bool? _sessionValidated;

        /// <summary>
        /// Validates the user's entitlement: live Autodesk check first (refreshing the stored
        /// timestamp on success), otherwise the stored timestamp within the offline grace window.
        /// </summary>
        public static bool ValidateSession()
        {
            // A cached false is returned too, so a failed check is not retried until the process
            // restarts.
            if (_sessionValidated.HasValue)
            {
                return _sessionValidated.Value;
            }

            if (CheckOnlineEntitlement())
            {
                // Only a live success refreshes the stamp. The offline path never extends its own
                // window.
                UpdateLastValidatedTimestamp(DateTime.UtcNow);
                _sessionValidated = true;
                return true;
            }

            DateTime? lastValidatedTime = ReadLastValidatedTimestamp();
            if (lastValidatedTime.HasValue)
            {
                TimeSpan timeElapsed = DateTime.UtcNow - lastValidatedTime.Value;
                // Elapsed is negative when the stored stamp is ahead of the clock. A stamp 3 h
                // ahead gives -3 h and passes; 8 h ahead gives -8 h and fails. An elapsed time of
                // 14.0 days still passes, 14.1 does not.
                if (timeElapsed.TotalHours >= FutureDateToleranceHours && timeElapsed.TotalDays <= OfflineGraceDays)
                {
                    _sessionValidated = true;
                    return true;
                }
            }

            _sessionValidated = false;
            return false;
        }

        private static bool CheckOnlineEntitlement()
        {
            try
            {
                // A missing or blank ONLINEUSERID skips the network call and counts as no
                // entitlement.
                string? userId = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("ONLINEUSERID") as string;
                if (string.IsNullOrWhiteSpace(userId))
                {
                    return false;
                }

                string requestUrl = $"{PrimaryApiBaseUrl}?userid={Uri.EscapeDataString(userId)}&appid={ApplicationGeneratedId}";

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUrl);
                // Milliseconds, so an unreachable server costs about 3 s at GetResponse before the
                // stored-timestamp fallback.
                request.Timeout = 3000;
                request.Method = "GET";

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    string result = reader.ReadToEnd();
                    // This is a plain substring match on the body. Only these two spellings of the
                    // flag count as valid; any other layout reads as not entitled.
                    return result.Contains("\"IsValid\":true") || result.Contains("\"IsValid\": true");
                }
            }
            catch
            {
                // Network failure or timeout — the caller falls back to the stored timestamp.
                return false;
            }
        }

        private static void UpdateLastValidatedTimestamp(DateTime validatedUtc)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(EntitlementRegistryPath))
                {
                    if (key != null)
                    {
                        // Stored as ticks text, XOR-ed byte by byte, then Base64-encoded.
                        // ReadLastValidatedTimestamp undoes these steps in reverse order.
                        string obfuscatedBlob = Obfuscate(validatedUtc.Ticks.ToString());
                        key.SetValue(LastValidatedValueName, obfuscatedBlob, RegistryValueKind.String);
                    }
                }
            }
            catch
            {
                // Best-effort persistence — a registry write failure must not block a
                // successful live check.
            }
        }

        private static DateTime? ReadLastValidatedTimestamp()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(EntitlementRegistryPath))
                {
                    if (key != null)
                    {
                        object lastValidatedValue = key.GetValue(LastValidatedValueName);
                        if (lastValidatedValue != null)
                        {
                            string? encryptedBlob = lastValidatedValue as string;
                            // A value of another registry kind, bad Base64 (caught below) or
                            // non-numeric text all end as null.
                            if (encryptedBlob != null && long.TryParse(Deobfuscate(encryptedBlob), out long savedTicks))
                            {
                                return new DateTime(savedTicks);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Registry read or decode failure falls through to no-grace path.
            }

            return null;
        }

        private static string Obfuscate(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] ^= ObfuscationKey;
            }
            return Convert.ToBase64String(bytes);
        }

        private static string Deobfuscate(string blob)
        {
            byte[] bytes = Convert.FromBase64String(blob);
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] ^= ObfuscationKey;
            }
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
