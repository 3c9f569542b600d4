/*
 * Adjusts the process-wide ServicePointManager.SecurityProtocol so license and update traffic can
 * negotiate TLS 1.2 or later. EnsureModernTlsEnabled runs once per process before network calls
 * and changes only an explicit protocol set that lacks TLS 1.2, leaving SystemDefault to the
 * operating system. When a request on SystemDefault later fails its handshake, callers call
 * TryEnableTls12ForRetry inside their catch to switch to an explicit set and retry once. Both
 * paths go through OrInModernProtocols and log through LicenseLog.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;

namespace BatchAlignmentProfileTools.Licensing
{
    /// <summary>
    /// Opts the process into modern TLS before any license/update network I/O: TLS 1.2|1.3 is
    /// OR-ed into an explicit protocol set that lacks TLS 1.2, and a one-shot retry with the same
    /// repair is offered when a handshake fails on the SystemDefault setting.
    /// </summary>
    public static class TlsHardening
    {
        /// <summary>
        /// Set on the first EnsureModernTlsEnabled call and never cleared. TryEnableTls12ForRetry
        /// does not consult it.
        /// </summary>
        private static bool _checked;

        /// <summary>
        /// Idempotent, once per process. SystemDefault and any protocol set that already
        /// includes TLS 1.2 are left untouched.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "diagnostics never block: any fault keeps the current protocol setting")]
        public static void EnsureModernTlsEnabled(string caller)
        {
            if (_checked)
            {
                return;
            }
            _checked = true; // set first — a fault must not retry this either
            try
            {
                SecurityProtocolType current = ServicePointManager.SecurityProtocol;
                // SystemDefault lets the operating system choose protocols, so it is not forced
                // here and is left to the retry path.
                if (current == SecurityProtocolType.SystemDefault)
                {
                    return;
                }
                // Example: Tls12|Tls11 already has the Tls12 bit and returns. Tls|Tls11 lacks it
                // and becomes Tls|Tls11|Tls12|Tls13 below.
                if ((current & SecurityProtocolType.Tls12) != 0)
                {
                    return;
                }
                LicenseLog.Line(caller + ": process SecurityProtocol was '" + current + "' (no TLS 1.2) — OR-ing modern protocols in");
                OrInModernProtocols(current);
            }
            catch (Exception ex)
            {
                LicenseLog.Chain(caller + ": TLS protocol repair", ex);
            }
        }

        /// <summary>
        /// One-shot retry predicate, evaluated inside the callers' catch. Returns true — and has
        /// switched the flag — only when the flag is still SystemDefault and the failure is a TLS
        /// handshake failure.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "diagnostics never block: a fault while reading the flag reports 'no retry'")]
        public static bool TryEnableTls12ForRetry(Exception ex, string caller)
        {
            try
            {
                // After a successful switch the flag is no longer SystemDefault, so a second
                // failure returns false here; this is what limits the retry to one.
                if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault)
                {
                    return false;
                }
                if (!IsTlsHandshakeFailure(ex))
                {
                    return false;
                }
                LicenseLog.Line(caller + ": TLS handshake failed on SystemDefault — OR-ing TLS 1.2 in and retrying once");
                // SystemDefault is the zero value, so OR-ing it in adds nothing; the new setting
                // is Tls12|Tls13, or Tls12 alone.
                OrInModernProtocols(SecurityProtocolType.SystemDefault);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>SSL/TLS marker scan over the exception chain: SecureChannelFailure WebExceptions and
        /// any AuthenticationException.</summary>
        public static bool IsTlsHandshakeFailure(Exception ex)
        {
            // Checks the exception and every inner exception; a match at any depth counts.
            for (Exception? cur = ex; cur != null; cur = cur.InnerException)
            {
                // Example: an HttpRequestException wrapping a WebException with status
                // SecureChannelFailure matches at the second level.
                if (cur is WebException web && web.Status == WebExceptionStatus.SecureChannelFailure)
                {
                    return true;
                }
                if (cur is AuthenticationException)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The live protocol flags for diagnostics; never throws.</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "diagnostics never block")]
        public static string DescribeCurrentProtocols()
        {
            try
            {
                // Flag enums print combined values by name, for example "Tls12, Tls13".
                return ServicePointManager.SecurityProtocol.ToString();
            }
            catch (Exception)
            {
                return "<unreadable>";
            }
        }

        /// <summary>
        /// Setting <see cref="SecurityProtocolType.Tls13"/> may throw <see cref="NotSupportedException"/>;
        /// fall back to TLS 1.2 alone, preserving whatever protocols the process already had.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "the Tls13 constant may be unsupported; the Tls12-only fallback stands either way")]
        private static void OrInModernProtocols(SecurityProtocolType baseline)
        {
            try
            {
                // The baseline bits are kept, so protocols the process already allowed stay
                // enabled.
                ServicePointManager.SecurityProtocol = baseline | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch (NotSupportedException)
            {
                // Only NotSupportedException falls back here. Any other exception reaches the
                // caller's catch, which logs it or reports no retry.
                ServicePointManager.SecurityProtocol = baseline | SecurityProtocolType.Tls12;
            }
        }
    }
}
