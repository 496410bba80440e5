/*
 * Checks that SafeUtil.GetMD5HashFromFile returns the lowercase hex MD5 digest of a file's bytes.
 */
using AutoUpdater.Utils;
using System.IO;
using Xunit;

namespace AutoUpdater.Tests
{
    public class SafeUtilTests
    {
        [Fact]
        public void Md5OfAFileIsItsHexDigest()
        {
            var path = Path.GetTempFileName();
            // WriteAllText uses UTF-8 without a BOM, so the file holds exactly the three bytes of
            // "abc".
            File.WriteAllText(path, "abc");

            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", SafeUtil.GetMD5HashFromFile(path));
        }
    }
}
