/*
 * Pins down how LauncherConfig picks a patch channel for a client language, and which channel
 * roots it accepts. Config builds a config whose "en" channel is "live_en", optionally with
 * IgnorePin set, so each case shows whether the user's pin or the global mapping wins.
 */
using Launcher.Core.Config;
using Xunit;

namespace Launcher.Tests
{
    public class ConfigTests
    {
        private static LauncherConfig Config(bool ignorePin = false)
        {
            var c = new LauncherConfig();
            c.Patch.Channels["en"] = "live_en";
            c.Patch.IgnorePin = ignorePin;
            return c;
        }

        [Theory]
        [InlineData("EN", null, "live_en")]          // sin pin: canal global, idioma sin distinguir mayúsculas
        [InlineData("en", " beta ", "beta")]         // pin válido, recortado
        [InlineData("en", "../x", "live_en")]        // pin inválido: se ignora
        [InlineData("de", "beta", null)]             // idioma sin canal: el pin no añade traducción
        public void ChannelFor_PicksPinOnlyForKnownLanguages(string lang, string pin, string expected)
        {
            Assert.Equal(expected, Config().ChannelFor(lang, pin));
        }

        [Fact]
        public void ChannelFor_IgnorePinForcesGlobal()
        {
            // With IgnorePin set, the valid pin "beta" is dropped and the mapped "live_en" is
            // returned.
            Assert.Equal("live_en", Config(ignorePin: true).ChannelFor("en", "beta"));
        }

        [Theory]
        [InlineData("live", true)]
        [InlineData("build_2026/build-2.1", true)]
        [InlineData("v1.2", true)]
        [InlineData("", false)]
        [InlineData("/live", false)]
        [InlineData("a//b", false)]
        [InlineData("a/../b", false)]
        [InlineData("a\\b", false)]
        [InlineData("evil.com@x", false)]
        [InlineData("http://x", false)]
        [InlineData("a?b", false)]
        [InlineData("ñ", false)]
        public void IsValidChannelRoot_Rules(string root, bool ok)
        {
            // By these rows, a root may use letters, digits, dots, underscores, hyphens and single
            // inner slashes. Rejected are empty, a leading slash, an empty segment, "..", a
            // backslash, "@", a scheme, "?" and a non-ASCII letter.
            Assert.Equal(ok, LauncherConfig.IsValidChannelRoot(root));
        }

        [Fact]
        public void IsValidChannelRoot_LengthCountedAfterTrim()
        {
            // The limit is 128 characters after trimming: 128 a's padded with two spaces on each
            // side (132 characters in all) pass, while 129 a's fail.
            Assert.True(LauncherConfig.IsValidChannelRoot("  " + new string('a', 128) + "  "));
            Assert.False(LauncherConfig.IsValidChannelRoot(new string('a', 129)));
        }
    }
}
