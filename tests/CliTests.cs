/*
 * Checks the launcher's command-line path. Run first requires that CliRunner accept the arguments
 * as a command, then hands the returned command array to UpdateTests.Cli, which gives the exit
 * code and the captured output. The pin test takes one prefs file through setting, replacing,
 * refused input and clearing. The other test fixes which first arguments count as a command.
 */
using Launcher.Core;
using Launcher.Core.Cli;
using Launcher.Core.State;
using Xunit;

namespace Launcher.Tests
{
    public class CliTests
    {
        private static int Run(out string output, params string[] args)
        {
            // Asserting here makes a test that passes a non-command first argument fail at once,
            // before any command code runs.
            Assert.True(CliRunner.IsCliInvocation(args, out string[] cli));
            return UpdateTests.Cli(out output, cli);
        }

        [Fact]
        public void Pin_StoresClearsAndRefuses()
        {
            using (var d = new TempDir())
            {
                string prefs = new ClientPaths(d.Path).PrefsFile;
                // The command name matches without regard to case ("PIN" and "pin"), and the
                // channel may come positionally or after --channel. Both forms end up in the prefs
                // Channel.
                Assert.Equal(0, Run(out _, "PIN", "live", "--dir", d.Path));
                Assert.Equal("live", LauncherPrefs.Load(prefs).Channel);
                Assert.Equal(0, Run(out _, "pin", "--channel", "beta/b2", "--dir", d.Path));
                Assert.Equal("beta/b2", LauncherPrefs.Load(prefs).Channel);

                // A root with a parent-directory step gives a nonzero exit and its output echoes
                // the rejected value. A pin with no value also fails, and after both refusals the
                // stored channel is still beta/b2.
                Assert.NotEqual(0, Run(out string refused, "pin", "../x", "--dir", d.Path));
                Assert.Contains("../x", refused);
                Assert.NotEqual(0, Run(out _, "pin", "--dir", d.Path));
                Assert.Equal("beta/b2", LauncherPrefs.Load(prefs).Channel);

                // --clear removes the pin, so Load reports a null Channel rather than an empty
                // string.
                Assert.Equal(0, Run(out _, "pin", "--clear", "--dir", d.Path));
                Assert.Null(LauncherPrefs.Load(prefs).Channel);
            }
        }

        [Fact]
        public void IsCliInvocation_OnlyForCommandNames()
        {
            // Only a leading command name counts. An option such as --selftest, or no arguments at
            // all, is not a command, while a capitalised "Verify" followed by an option still is.
            Assert.False(CliRunner.IsCliInvocation(new[] { "--selftest" }, out _));
            Assert.False(CliRunner.IsCliInvocation(new string[0], out _));
            Assert.True(CliRunner.IsCliInvocation(new[] { "Verify", "--deep" }, out _));
        }
    }
}
