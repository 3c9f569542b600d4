/*
 * Writes a license cache file with fixed values through the provider's round-trip hooks and reads
 * it back, so a caller can compare the string that comes back against ExpectedFields.
 */
namespace BatchAlignmentProfileTools.Licensing
{
    /// <summary>
    /// Self-test helper: writes one license cache file with fixed values through
    /// <see cref="ObvaRiaLicenseProvider"/> and reads it back.
    /// </summary>
    public static class LicenseCacheRoundTrip
    {
        /// <summary>Every persisted field, joined with '|', in field order.</summary>
        public static string ExpectedFields
        {
            get
            {
                // These entries mirror the arguments of Write in order, the last three matching
                // usage, limit and the trial flag; changing one side without the other breaks the
                // comparison.
                string[] fields =
                {
                    "CBSL-TEST-KEY0-0001",
                    "11111111-2222-3333-4444-555555555555",
                    "active",
                    "2099-01-02T03:04:05.0000000Z",
                    "2026-07-10T11:12:13.0000000Z",
                    "1",
                    "1",
                    "1"
                };
                return string.Join("|", fields);
            }
        }

        public static void Write(string path)
        {
            ObvaRiaLicenseProvider.RoundTripWrite(
                path,
                licenseKey: "CBSL-TEST-KEY0-0001",
                instanceId: "11111111-2222-3333-4444-555555555555",
                status: "active",
                expiresIso: "2099-01-02T03:04:05.0000000Z",
                validatedIso: "2026-07-10T11:12:13.0000000Z",
                usage: 1,
                limit: 1,
                isTrial: true);
        }

        /// <summary>
        /// Returns whatever string the provider builds from the file at path.
        /// </summary>
        public static string Read(string path) => ObvaRiaLicenseProvider.RoundTripRead(path);
    }
}
