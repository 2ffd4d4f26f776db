/*
 * Checks that Ini.Read matches names case-insensitively, trims padding, skips comment lines, and
 * returns the default for a missing key, section or file.
 */
using System.IO;
using Xunit;

namespace AldeNor.Tests
{
    public class IniTests
    {
        [Fact]
        public void ReadFindsKeyInItsSectionOrReturnsDefault()
        {
            string file = Path.GetTempFileName();
            // The Site under [Other] must not match, and the indented ';' line still counts as a
            // comment because lines are trimmed first.
            File.WriteAllText(file, "; Site=commented\r\n[Other]\r\nSite=other\r\n[launcher]\r\n ; Patch=commented\r\n site = http://x/vip \r\n");
            Assert.Equal("http://x/vip", Ini.Read(file, "Launcher", "SITE", "d"));
            Assert.Equal("d", Ini.Read(file, "Launcher", "Patch", "d"));
            Assert.Equal("d", Ini.Read(file, "Missing", "Site", "d"));
            File.Delete(file);
            Assert.Equal("d", Ini.Read(file, "Launcher", "Site", "d"));
        }
    }
}
