/*
 * Runs the play command through UpdateTests.Cli against a scratch folder holding a copy of a test
 * client executable, which records what it received in gameclient.txt. The tests check the masked
 * arguments the CLI prints, the recorded arguments and token, connect.ini, and the language file.
 * They also check that refused requests write nothing. The exit codes seen here are 0 for success,
 * 1 for a missing executable and 2 for rejected arguments.
 */
using System;
using System.IO;
using System.Threading;
using Launcher.Core.Game;
using Xunit;

namespace Launcher.Tests
{
    public class PlayTests
    {
        private static void CopyGameClient(TempDir game)
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GrandFantasia.exe"), game.File("GrandFantasia.exe"));
        }

        private static string WaitForRecord(TempDir game)
        {
            string file = game.File("gameclient.txt");
            // Polls up to 150 times at 100 ms, about 15 seconds, for the record to appear. It then
            // waits another 200 ms so the client can finish writing before the file is read.
            for (int i = 0; i < 150 && !File.Exists(file); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(file);
        }

        [Fact]
        public void Play_StartsTheClientWithLoginAndToken()
        {
            using (var game = new TempDir())
            {
                CopyGameClient(game);
                Assert.Equal(0, UpdateTests.Cli(out string output, "play", "--dir", game.Path, "--no-remote-config",
                    "-a", "player1", "-p", "contraseña", "-s", "127.0.0.1,6543", "--lang", "es"));
                // The CLI output hides the password as ***. The client receives its MD5 hex digest
                // in code page 1252 for language es, plus a token of 64 hex digits.
                Assert.Contains("args=EasyFun -a player1 -p ***", output);
                string record = WaitForRecord(game);
                Assert.Contains("args: EasyFun -a player1 -p " + PasswordDigest.Md5Hex("contraseña", 1252) + "\n", record);
                Assert.Matches("token: [0-9a-f]{64}\n", record);
                Assert.Equal("Server=127.0.0.1,6543\n", File.ReadAllText(game.File("connect.ini")));
                Assert.Equal("ES", LangIni.ReadRaw(game.File("GFFeatures.ini")));

                // The second run uses the same server, so connect.ini must stay untouched: the CLI
                // says so and the write time does not change. Deleting the old record lets
                // WaitForRecord see only the new launch, which passes no credentials and so only
                // the fixed first argument.
                DateTime written = File.GetLastWriteTimeUtc(game.File("connect.ini"));
                File.Delete(game.File("gameclient.txt"));
                Thread.Sleep(50);
                Assert.Equal(0, UpdateTests.Cli(out string again, "play", "--dir", game.Path, "--no-remote-config", "-s", "127.0.0.1,6543", "--lang", "tw"));
                Assert.Contains("connect.ini sin cambios", again);
                Assert.Equal(written, File.GetLastWriteTimeUtc(game.File("connect.ini")));
                Assert.Contains("args: EasyFun\n", WaitForRecord(game));
            }
        }

        [Theory]
        [InlineData("-a", "player1", "-s", "127.0.0.1,6543")]
        [InlineData("-p", "secret", "-s", "127.0.0.1,6543")]
        [InlineData("-a", "player1", "-p", "secret")]
        [InlineData("-s", "host:6543", "--lang", "en")]
        public void Play_RefusesBeforeWritingAnything(string k1, string v1, string k2, string v2)
        {
            using (var game = new TempDir())
            {
                CopyGameClient(game);
                Assert.Equal(2, UpdateTests.Cli(out _, "play", "--dir", game.Path, "--no-remote-config", k1, v1, k2, v2));
                Assert.False(File.Exists(game.File("connect.ini")));
                Assert.False(File.Exists(game.File("GFFeatures.ini")));
            }
        }

        [Fact]
        public void Play_MissingExeIsExeNotFound()
        {
            using (var game = new TempDir())
            {
                Assert.Equal(1, UpdateTests.Cli(out string output, "play", "--dir", game.Path, "--no-remote-config", "-s", "127.0.0.1,6543"));
                Assert.Contains("ExeNotFound", output);
                // Calling Launch directly without the executable throws GameLaunchException with
                // kind ExeNotFound and text key msg.launchNotFound.
                var e = Assert.Throws<GameLaunchException>(() => GameLauncher.Launch(new GameLaunchRequest(game.Path, "GrandFantasia.exe")));
                Assert.Equal(GameLaunchErrorKind.ExeNotFound, e.Kind);
                Assert.Equal("msg.launchNotFound", e.Text.Key);
            }
        }

        [Fact]
        public void Arguments_MaskingAndQuoting()
        {
            // Names with spaces are quoted, and an empty password drops both credentials. Digests
            // depend on the language's code page. Values over 64 characters or containing a tab
            // are invalid.
            Assert.Equal("EasyFun -a \"my name\" -p ***", GameLauncher.MaskArguments(GameLauncher.BuildArguments("my name", "pw")));
            Assert.Equal("EasyFun", GameLauncher.BuildArguments("a", ""));
            Assert.NotEqual(PasswordDigest.Md5Hex("ñ", PasswordDigest.CodePageFor("tw")), PasswordDigest.Md5Hex("ñ", PasswordDigest.CodePageFor("es")));
            Assert.False(GameLauncher.IsValidCredentialValue(new string('x', 65), out _));
            Assert.False(GameLauncher.IsValidCredentialValue("a\tb", out _));
        }
    }
}
