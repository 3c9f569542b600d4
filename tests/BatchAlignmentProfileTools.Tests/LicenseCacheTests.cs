/*
 * Checks that a licence cache written by LicenseCacheRoundTrip reads back as ExpectedFields, and
 * that text of any other shape reads as a REJECTED result.
 */
using System.IO;
using BatchAlignmentProfileTools.Licensing;
using Xunit;

namespace BatchAlignmentProfileTools.Tests
{
    public class LicenseCacheTests
    {
        [Fact]
        public void CacheWrittenByTheRoundTripReadsBackFieldForField_AndGarbageIsRejected()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string path = Path.Combine(dir, "license.dat");

            // The folder is not created beforehand, so Write has to create it before
            // File.WriteAllText can reuse it.
            LicenseCacheRoundTrip.Write(path);
            Assert.Equal(LicenseCacheRoundTrip.ExpectedFields, LicenseCacheRoundTrip.Read(path));

            File.WriteAllText(path, "this is not a licence cache");
            Assert.StartsWith("REJECTED: ", LicenseCacheRoundTrip.Read(path));
            Directory.Delete(dir, true);
        }
    }
}
