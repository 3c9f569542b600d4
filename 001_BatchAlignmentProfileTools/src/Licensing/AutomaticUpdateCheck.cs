/*
 * Runs a version probe at plugin startup that happens at most once per session, is rate-limited,
 * and never blocks or fails the caller. Start claims a process-wide flag, reads a per-user stamp
 * file in the roaming application-data folder, rewrites the stamp, and hands the HTTP probe to the
 * thread pool along with the calling thread's dispatcher. RunAsync races the probe against a fixed
 * ceiling. Only when a strictly newer version resolves does it post a modal notification back
 * through that dispatcher. Every failure leg, whether file I/O, network or UI, is swallowed and
 * ends in silence.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BatchAlignmentProfileTools.Views;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace BatchAlignmentProfileTools.Licensing
{
    /// <summary>
    /// Startup-time version probe: at most one check per <see cref="MinHoursBetweenChecks"/>-hour
    /// window per user, fired once per session. Every non-issue outcome stays silent; only a
    /// resolved newer version raises the update notification.
    /// </summary>
    public static class AutomaticUpdateCheck
    {
        /// <summary>Minimum per-user gap between automatic checks.</summary>
        public const int MinHoursBetweenChecks = 24;

        /// <summary>Hard wall-clock ceiling for the automatic probe; on expiry it ends silently.</summary>
        private const int AutoCheckTimeoutMs = 5000;

        /// <summary>
        /// Process-wide once flag: 0 before any Start and 1 afterwards. It is never reset, so a
        /// later Start in the same process returns at once, even if the first call found no check
        /// due.
        /// </summary>
        private static int _started;

        /// <summary>
        /// Fire-and-forget on the thread pool, rate-limited by a per-user stamp file.
        /// Never throws and never blocks the caller.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "fire-and-forget: plugin startup must never fail on a best-effort update probe")]
        public static void Start()
        {
            try
            {
                // Only the first call per process runs the check.
                if (Interlocked.Exchange(ref _started, 1) != 0)
                {
                    return;
                }
                // The flag is claimed before this test, so if the stamp shows a check less than
                // MinHoursBetweenChecks ago, no later call in this session retries either.
                if (!IsCheckDue())
                {
                    return;
                }
                WriteStamp(); // stamp BEFORE the probe: the 24h rate limit counts ATTEMPTS
                // Must be read here on the calling thread. Inside Task.Run it would return a
                // thread-pool dispatcher with no message loop, and the queued notification would
                // never run.
                Dispatcher uiDispatcher = Dispatcher.CurrentDispatcher;
                // The task is discarded on purpose; RunAsync catches everything itself, so no
                // exception escapes unobserved.
                _ = Task.Run(() => RunAsync(uiDispatcher));
            }
            catch (Exception)
            {
                // plugin startup must never fail on a best-effort update probe.
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "fire-and-forget same as Start: a probe fault is silence, never a nag")]
        private static async Task RunAsync(Dispatcher uiDispatcher)
        {
            try
            {
                // The notification is marshalled back to the UI thread through the dispatcher.
                Task<UpdateInfo> probe = new HttpUpdateChecker().CheckAsync();
                // WhenAny completes when either the probe or the delay finishes. If the delay
                // wins, the probe keeps running in the background and its result is dropped.
                // Because the HttpClient timeout is longer, this ceiling is the effective bound
                // here.
                if (await Task.WhenAny(probe, Task.Delay(AutoCheckTimeoutMs)).ConfigureAwait(false) != probe)
                {
                    return; // hard ceiling hit — no popup
                }
                // Result does not block here, because WhenAny returned the probe itself and it has
                // already completed. CheckAsync turns its own faults into a result rather than
                // throwing.
                UpdateInfo info = probe.Result;
                // For example, an HTTP error status gives CheckSucceeded true with InfoUnavailable
                // true. A parse failure gives CheckSucceeded false, and an equal version gives
                // IsUpdateAvailable false. All three return here.
                if (!info.CheckSucceeded || info.InfoUnavailable || !info.IsUpdateAvailable)
                {
                    return; // every non-issue stays completely silent
                }
                // BeginInvoke queues the call without waiting, so this pool thread finishes at
                // once while the window opens on the dispatcher's thread.
                uiDispatcher.BeginInvoke(new Action(() => ShowUpdateNotification(info)));
            }
            catch (Exception)
            {
                // offline / corrupt response — silence, never a nag.
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "fire-and-forget same as Start: a failing notification is silence")]
        private static void ShowUpdateNotification(UpdateInfo info)
        {
            try
            {
                // ShowModalWindow blocks that UI thread until the window is closed; the
                // notification runs inside its own catch so a UI fault stays local.
                AcApp.ShowModalWindow(new UpdateCheckWindow(info));
            }
            catch (Exception)
            {
                // A failing notification is silence, never a secondary fault.
            }
        }

        private static string GetStampPath()
        {
            // Per-user path under the roaming application-data folder. IsCheckDue reads this same
            // path and WriteStamp writes it.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CivilBatchSuite",
                "update_check.stamp");
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "fire-and-forget same as Start: a read fault just means the check is due")]
        private static bool IsCheckDue()
        {
            try
            {
                string path = GetStampPath();
                if (!File.Exists(path))
                {
                    return true;
                }
                // Parsed as UTC under the invariant culture, matching the round-trip format
                // WriteStamp emits, so the user's regional settings don't affect the result.
                if (!DateTime.TryParse(
                        File.ReadAllText(path).Trim(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out DateTime lastUtc))
                {
                    return true; // corrupt stamp — just re-probe and re-stamp
                }
                // Example: a stamp 23.5 hours old gives 23.5 < 24, so it is not due; 24 hours or
                // more is due. A stamp dated in the future gives a negative span, so no check runs
                // until that time plus 24 hours.
                return (DateTime.UtcNow - lastUtc).TotalHours >= MinHoursBetweenChecks;
            }
            catch (Exception)
            {
                // Any read fault, such as access denied, counts as due. A broken stamp can
                // therefore cause extra probes but never suppresses them for good.
                return true;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "fire-and-forget: stamp-write fault just re-probes — startup must never fail on a best-effort update probe")]
        private static void WriteStamp()
        {
            try
            {
                string path = GetStampPath();
                string? directory = Path.GetDirectoryName(path);
                // GetDirectoryName can return null or empty for a bare file name, and then the
                // directory step is skipped. CreateDirectory does nothing when the folder already
                // exists.
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // The "o" format keeps the full UTC timestamp with a Z suffix, which IsCheckDue
                // parses back exactly.
                File.WriteAllText(path, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                // a stamp-write failure just re-probes next launch — startup must never fail.
            }
        }
    }
}
