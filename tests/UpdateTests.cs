/*
 * Drives the launcher's command-line entry point end to end against a local HTTP server and a
 * temporary game folder, checking what each command prints, returns and leaves on disk. A test
 * publishes a channel built by TestChannel onto the server and runs update through the Update
 * helper, which supplies the game folder, English as language and the server as mirror. It then
 * inspects game files, the applied manifest, the journal and server hit counts. Tests that run
 * update more than once rely on state the earlier run wrote into the game folder, so the order of
 * calls inside each test matters.
 */
using System.IO;
using Launcher.Core;
using Launcher.Core.Cli;
using Launcher.Core.State;
using Launcher.Core.Update;
using Xunit;

namespace Launcher.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Runs the CLI in-process with a StringWriter as its output so the printed text can be
        /// asserted on; the return value is the exit code, and these tests treat 0 as success and
        /// non-zero as a refused or failed run.
        /// </summary>
        internal static int Cli(out string output, params string[] args)
        {
            var w = new StringWriter();
            int rc = CliRunner.Run(args, w);
            output = w.ToString();
            return rc;
        }

        /// <summary>
        /// Extra arguments go after the fixed ones, so flags such as --verbose, --dry-run,
        /// --no-update or -g reach the update command unchanged.
        /// </summary>
        internal static int Update(TempDir game, TestHttpServer server, out string output, params string[] extra)
        {
            var args = new System.Collections.Generic.List<string> { "update", "--dir", game.Path, "--lang", "en", "--mirror", server.Url };
            args.AddRange(extra);
            return Cli(out output, args.ToArray());
        }

        [Fact]
        public void Update_FetchesAllThenUpToDateThenOnlyTheChangedFile()
        {
            using (var server = new TestHttpServer())
            using (var game = new TempDir())
            {
                var channel = TestChannel.Basic(server);
                string dir = channel.Publish();
                // The first run starts from an empty folder, so the published files are downloaded
                // and the applied manifest afterwards holds 4 entries.
                Assert.Equal(0, Update(game, server, out string first));
                Assert.Contains("resultado: Ready", first);
                Assert.Equal(new string('a', 5000), File.ReadAllText(game.File("data/maps/a.map")));
                Assert.Equal("items", File.ReadAllText(game.File("data/Translate_EN/T_Item.ini")));
                Assert.Equal(4, AppliedManifest.Load(new ClientPaths(game.Path)).Count);

                // A second run with nothing republished must fetch nothing: the hit count on
                // b.txt's compressed path stays at 1, the download from the first run.
                Assert.Equal(0, Update(game, server, out string second, "--verbose"));
                Assert.Contains("estado: UpToDate", second);
                Assert.Equal(1, server.HitsOf(dir + "data/b.txt.bz2"));

                // Changing one file and publishing again yields a new directory dir2; only b.txt
                // may be fetched from it, while unchanged files such as a.map and the executable
                // get zero hits.
                channel.Add("data\\b.txt", "b changed");
                string dir2 = channel.Publish();
                Assert.Equal(0, Update(game, server, out string third));
                Assert.Equal("b changed", File.ReadAllText(game.File("data/b.txt")));
                Assert.Equal(1, server.HitsOf(dir2 + "data/b.txt.bz2"));
                Assert.Equal(0, server.HitsOf(dir2 + "data/maps/a.map.bz2"));
                Assert.Equal(0, server.HitsOf(dir2 + "GrandFantasia.exe.bz2"));
            }
        }

        [Fact]
        public void SelfUpdate_WithDir_ReplacesThatFoldersLauncher()
        {
            using (var server = new TestHttpServer())
            using (var game = new TempDir())
            {
                // The built launcher assembly itself is published as Launcher.exe, so a successful
                // self-update leaves those exact bytes in the game folder.
                byte[] built = File.ReadAllBytes(typeof(CliRunner).Assembly.Location);
                var channel = TestChannel.Basic(server);
                channel.Files["Launcher.exe"] = built;
                channel.Publish();
                // An installed launcher signed by a publisher is replaced only by one that publisher signed.
                string signed = Path.Combine(Path.GetDirectoryName(typeof(CliRunner).Assembly.Location), "Microsoft.Web.WebView2.Core.dll");
                File.Copy(signed, game.File("Launcher.exe"));
                // With a signed file installed as Launcher.exe, self-update refuses the published
                // build for lacking an Authenticode signature and leaves the installed bytes as
                // they were.
                Cli(out string refused, "selfupdate", "--dir", game.Path, "--lang", "en", "--mirror", server.Url);
                Assert.Contains("firma Authenticode ausente", refused);
                Assert.Equal(File.ReadAllBytes(signed), File.ReadAllBytes(game.File("Launcher.exe")));
                // Once the installed file is unsigned, the update proceeds, and the previous
                // launcher is kept as _Launcher.exe rather than deleted.
                game.File("Launcher.exe", "old");
                Assert.Equal(0, Cli(out string output, "selfupdate", "--dir", game.Path, "--lang", "en", "--mirror", server.Url));
                Assert.Equal(built, File.ReadAllBytes(game.File("Launcher.exe")));
                Assert.Equal("old", File.ReadAllText(game.File("_Launcher.exe")));
            }
        }

        [Fact]
        public void DryRun_PrintsThePlanAndWritesNoGameFile()
        {
            using (var server = new TestHttpServer())
            using (var game = new TempDir())
            {
                TestChannel.Basic(server).Publish();
                // --dry-run reports planned downloads with backslash-rooted paths and a Planned
                // result, but neither the game file nor the applied manifest may be written.
                Assert.Equal(0, Update(game, server, out string output, "--dry-run"));
                Assert.Contains("Download \\data\\maps\\a.map", output);
                Assert.Contains("resultado: Planned", output);
                Assert.False(File.Exists(game.File("data/maps/a.map")));
                Assert.False(File.Exists(new ClientPaths(game.Path).AppliedManifestFile));
            }
        }

        [Fact]
        public void DeletesIni_RemovesListedFilesButNotUnsafeOrProtected()
        {
            using (var server = new TestHttpServer())
            using (var outside = new TempDir())
            using (var game = new TempDir())
            {
                string victim = outside.File("victim.txt", "keep");
                // Builds a relative path that uses '..' to leave the game folder and reach the
                // file in the other temp folder; deletes.ini lists it, and the update must leave
                // it in place.
                string rel = Path.Combine("..", Path.GetFileName(outside.Path), "victim.txt").Replace('/', '\\');
                game.File("old.dat", "legacy");
                // pkg.sp is listed in deletes.ini as well, yet it must survive the update, while
                // old.dat from the same list is removed.
                game.File("pkg.sp", "pkg001.pkg 0\n");
                TestChannel.Basic(server).Add("deletes.ini", "; legacy files\r\nold.dat\r\n" + rel + "\r\npkg.sp\r\n").Publish();
                Assert.Equal(0, Update(game, server, out string output));
                Assert.Contains("deletes.ini borró old.dat", output);
                Assert.False(File.Exists(game.File("old.dat")));
                Assert.True(File.Exists(victim));
                Assert.True(File.Exists(game.File("pkg.sp")));
            }
        }

        [Fact]
        public void Integrity_UnknownWithoutStateThenFailedOnMissingFile()
        {
            using (var server = new TestHttpServer())
            using (var game = new TempDir())
            {
                TestChannel.Basic(server).Publish();
                // --no-update with no applied manifest yet leaves nothing to compare against, so
                // integrity is Unknown while the exit code is still 0.
                Assert.Equal(0, Update(game, server, out string none, "--no-update"));
                Assert.Contains("integridad: Unknown", none);

                Assert.Equal(0, Update(game, server, out _));
                File.Delete(game.File("data/b.txt"));
                File.Delete(game.File("data/Translate_EN/T_Item.ini"));
                // After deleting a tracked file and a translation file, a check-only run fails
                // with IntegrityFailed and a non-zero code.
                Assert.NotEqual(0, Update(game, server, out string failed, "--no-update"));
                Assert.Contains("resultado: IntegrityFailed", failed);
                // Calling IntegrityCheck directly exposes the detail: b.txt appears among the
                // failed keys, and the translation file is flagged through TranslateFailed and as
                // a Missing item.
                var r = IntegrityCheck.Run(new ClientPaths(game.Path), AppliedManifest.Load(new ClientPaths(game.Path)), "GrandFantasia.exe", null, "en", true);
                Assert.Equal(IntegrityStatus.Failed, r.Status);
                Assert.Contains("data\\b.txt", r.FailedKeys);
                Assert.True(r.TranslateFailed);
                Assert.Contains(r.Items, i => i.Path == "\\data\\Translate_EN\\T_Item.ini" && i.Status == IntegrityItemStatus.Missing);
                // With the last flag false no translation folder is reported; with true, the list
                // names data\Translate_ES before data\Translate_EN.
                Assert.Empty(IntegrityCheck.MissingTranslateFolders(new ClientPaths(game.Path), "es", false));
                Assert.Equal(new[] { "data\\Translate_ES", "data\\Translate_EN" }, IntegrityCheck.MissingTranslateFolders(new ClientPaths(game.Path), "es", true));
            }
        }

        [Fact]
        public void Maintenance_AndUpdateRequired_Block()
        {
            using (var server = new TestHttpServer())
            using (var game = new TempDir())
            {
                var channel = TestChannel.Basic(server);
                channel.Maintenance = true;
                channel.Publish();
                // The maintenance flag blocks the update with a non-zero code before anything is
                // downloaded; passing -g lets the same update return 0.
                Assert.NotEqual(0, Update(game, server, out string maint));
                Assert.Contains("resultado: Maintenance", maint);
                Assert.False(File.Exists(game.File("data/b.txt")));
                Assert.Equal(0, Update(game, server, out _, "-g"));

                channel.Maintenance = false;
                // A minimum version of 9.0 makes this launcher report UpdateRequired and stop with
                // a non-zero code.
                channel.MinVersion = "9.0";
                channel.Publish();
                Assert.NotEqual(0, Update(game, server, out string required));
                Assert.Contains("resultado: UpdateRequired", required);
            }
        }

        [Fact]
        public void Journal_FromInterruptedRunIsRecovered()
        {
            using (var server = new TestHttpServer())
            using (var game = new TempDir())
            {
                TestChannel.Basic(server).Publish();
                var paths = new ClientPaths(game.Path);
                // Seeds a journal with a BEGIN line that has no COMMIT plus a leftover temp file;
                // the next update must report one uncommitted entry and remove both files.
                game.File("launcher/state/journal.log", "BEGIN \\data\\b.txt 98\n");
                game.File("launcher/tmp/0000_1.tmp", "half");
                Assert.Equal(0, Update(game, server, out string output));
                Assert.Contains("journal: 1 entradas sin COMMIT", output);
                Assert.False(File.Exists(paths.JournalFile));
                Assert.False(File.Exists(Path.Combine(paths.TmpDir, "0000_1.tmp")));
            }
        }

        [Fact]
        public void DiskSpace_RefusesWhenTheDriveIsTooSmall()
        {
            // The first call must pass and report a need of 90 for these inputs; the second asks
            // for a quarter of long.MaxValue, which no drive offers, so it fails with an
            // insufficient-space message.
            Assert.True(DiskSpace.TryCheck(Path.GetTempPath(), 10, 0, 10, 4, out long need, out long free, out _));
            Assert.Equal(90, need);
            Assert.True(free > 0);
            Assert.False(DiskSpace.TryCheck(Path.GetTempPath(), long.MaxValue / 4, 0, 0, 1, out _, out _, out string error));
            Assert.Contains("espacio insuficiente", error);
        }
    }
}
