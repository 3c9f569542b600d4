/*
 * Appends timestamped diagnostic lines to a log file in the temp folder. Chain formats an
 * exception and all its inner exceptions into one entry and writes it through Line. A single lock
 * serializes writers within the process, and each step swallows its own faults, so callers never
 * see an exception from logging.
 */
using System;
using System.IO;

namespace BatchAlignmentProfileTools.Licensing
{
    /// <summary>
    /// Minimal append-only diagnostics trace for the license layer, written to %TEMP%.
    /// Best-effort by construction: every filesystem touch is caught, so logging can never
    /// affect entitlement.
    /// </summary>
    public static class LicenseLog
    {
        /// <summary>
        /// Lock shared by every Line call, so concurrent appends in this process don't interleave
        /// inside a line.
        /// </summary>
        private static readonly object _sync = new();

        public static string LogPath
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "diagnostics never block: path resolution must not fail — fallback to a fixed name")]
            get
            {
                try
                {
                    // Resolved anew on every Line call rather than cached.
                    return Path.Combine(Path.GetTempPath(), "SelvaTor_license.log");
                }
                catch (System.Exception)
                {
                    // Diagnostics must never throw; a fixed fallback name beats losing the line.
                    return "SelvaTor_license.log";
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "diagnostics never block: every filesystem fault is swallowed to keep entitlement decisions unaffected")]
        public static void Line(string message)
        {
            try
            {
                lock (_sync)
                {
                    // Local time with millisecond precision, then two spaces and the message.
                    // AppendAllText creates the file if it is missing.
                    File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>Logs the context followed by the full exception chain (type and message of each level).</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "diagnostics never block: a fault here must not compound")]
        public static void Chain(string context, System.Exception ex)
        {
            try
            {
                string text = context + " — " + ex.GetType().FullName + ": " + ex.Message;
                // Walks InnerException to the bottom. Example: a wrapper around an IOException
                // yields the top line plus one indented "Inner ->" line.
                for (System.Exception? inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    text += Environment.NewLine + "    Inner -> " + inner.GetType().FullName + ": " + inner.Message;
                }
                // The multi-line text goes out as a single Line call, so it gets one timestamp and
                // is written under one lock.
                Line(text);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
