/*
 * Tests the Config settings API against the test program's own config file and against a throwaway
 * config beside a temporary file, covering reads, overwriting writes and the default for missing
 * or empty values.
 */
using System.IO;
using Norvivia.Common;
using Xunit;

namespace Norvivia.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ReadsTheProgramsOwnConfig()
        {
            Assert.Equal("Hello", Config.Get("Greeting"));
            Assert.Contains("127.0.0.1", Config.GetConnectString("C4PPConnectionString"));
        }

        [Fact]
        public void SetAddsThenOverwritesTheKeyInTheDllsConfig()
        {
            // GetTempFileName creates an empty file on disk, so the finally block removes it along
            // with the .config file that Set writes next to it.
            var dll = Path.GetTempFileName();
            try
            {
                Config.Set("Color", "red", dll);
                Config.Set("Color", "blue", dll);
                Assert.Equal("blue", Config.Get("Color", "none", dll));
                Assert.Contains("blue", File.ReadAllText(dll + ".config"));
            }
            finally
            {
                File.Delete(dll);
                File.Delete(dll + ".config");
            }
        }

        [Fact]
        public void MissingOrEmptyKeyGivesTheDefault()
        {
            Assert.Equal("none", Config.Get("NoSuchKey", "none"));
            Assert.Equal("none", Config.Get("Empty", "none"));
            Assert.Equal("none", Config.GetConnectString("NoSuchConnection", "none"));
        }
    }
}
