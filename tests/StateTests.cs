/*
 * Covers the launcher's on-disk state helpers: AtomicFile.Replace, the download Journal and its
 * recovery, how AppliedManifest picks its source and saves, and LauncherPrefs parsing. Each test
 * works in its own TempDir and builds its inputs with TempDir.File.
 */
using System.IO;
using Launcher.Core;
using Launcher.Core.Protocol;
using Launcher.Core.State;
using Xunit;

namespace Launcher.Tests
{
    public class StateTests
    {
        [Fact]
        public void AtomicReplace_ReplacesReadOnlyTargetWithBackslashPath()
        {
            using (var d = new TempDir())
            {
                string dest = d.File("sub/a.txt", "old");
                // The target is read-only and is addressed with backslashes, yet Replace still
                // overwrites it and removes the temp file.
                File.SetAttributes(dest, FileAttributes.ReadOnly);
                string tmp = d.File("a.tmp", "new");
                AtomicFile.Replace(tmp, d.Path + "\\sub\\a.txt");
                Assert.Equal("new", File.ReadAllText(dest));
                Assert.False(File.Exists(tmp));
            }
        }

        [Fact]
        public void AtomicReplace_MissingSourceThrowsReplaceException()
        {
            using (var d = new TempDir())
            {
                // A missing source surfaces as ReplaceException with a nonzero Win32 error, not
                // flagged as in use.
                var e = Assert.Throws<AtomicFile.ReplaceException>(() => AtomicFile.Replace(d.File("none.tmp"), d.File("a.txt")));
                Assert.False(e.IsInUse);
                Assert.NotEqual(0, e.Win32Error);
            }
        }

        [Fact]
        public void Journal_BeginWithoutCommitCleansTmpOnce()
        {
            using (var d = new TempDir())
            {
                string tmp = Path.Combine(d.Path, "tmp");
                d.File("tmp/x/part.bz2", "p");
                // The journal is disposed leaving a b.pak committed, c.pak begun but never
                // committed, and d.pak only deleted.
                using (var j = new Journal(d.File("state/journal.log")))
                {
                    j.Begin("data\\a b.pak", 12);
                    j.Commit("data\\a b.pak");
                    j.Begin("data\\c.pak", 34);
                    j.Delete("data\\d.pak");
                }
                // A fresh Journal reads the file back and finds c.pak as the only incomplete
                // entry. It removes the one tmp file and deletes the log, so a second recovery
                // finds no entries.
                var r = new Journal(d.File("state/journal.log")).Recover(tmp);
                Assert.True(r.HadEntries);
                Assert.Equal(new[] { "data\\c.pak" }, r.Incomplete);
                Assert.Equal(1, r.TmpFilesRemoved);
                Assert.False(File.Exists(d.File("state/journal.log")));
                Assert.False(new Journal(d.File("state/journal.log")).Recover(tmp).HadEntries);
            }
        }

        [Fact]
        public void Journal_AllCommittedLeavesTmpAlone()
        {
            using (var d = new TempDir())
            {
                d.File("tmp/keep.bz2", "p");
                var j = new Journal(d.File("journal.log"));
                j.Begin("a", 1);
                // Commit of A closes Begin of a despite the different case, so nothing is
                // incomplete and tmp is left alone.
                j.Commit("A");
                var r = j.Recover(Path.Combine(d.Path, "tmp"));
                Assert.Empty(r.Incomplete);
                Assert.True(File.Exists(d.File("tmp/keep.bz2")));
            }
        }

        [Fact]
        public void AppliedManifest_OwnFileWinsThenNativeOldThenNone()
        {
            using (var d = new TempDir())
            {
                var paths = new ClientPaths(d.Path);
                var none = AppliedManifest.Load(paths);
                // With no files there is no source and no baseline. Adding
                // GameDataFileList_old.txt then seeds the manifest as NativeOld.
                Assert.Equal(AppliedSource.None, none.Source);
                Assert.False(none.HasBaseline);

                d.File("GameDataFileList_old.txt", "1\ndata\\a.pak:t:3:9\n");
                var seeded = AppliedManifest.Load(paths);
                Assert.Equal(AppliedSource.NativeOld, seeded.Source);
                Assert.True(seeded.TryGet("data\\a.pak", out ManifestEntry e));
                Assert.Equal(9u, e.Crc32);

                // Set keeps the path exactly as given, and Save writes the count line followed by
                // the rows.
                seeded.Set(new ManifestEntry("/Data/B.pak", "t", 1, 2));
                seeded.Remove("data\\a.pak");
                seeded.Save();
                Assert.Equal("1\n/Data/B.pak:t:1:2\n", File.ReadAllText(paths.AppliedManifestFile));

                // Even an empty applied-manifest file wins over the native list and counts as a
                // baseline.
                File.WriteAllText(paths.AppliedManifestFile, "0\n");
                var own = AppliedManifest.Load(paths);
                Assert.Equal(AppliedSource.AppliedFile, own.Source);
                Assert.True(own.HasBaseline);
                Assert.Equal(0, own.Count);
            }
        }

        [Fact]
        public void Prefs_RoundTripAndDefaults()
        {
            using (var d = new TempDir())
            {
                // Concurrency 40 yields EffectiveConcurrency 16, a null showNews reads as false,
                // and an empty channel reads as null. MigrateLang returns the stored de, after
                // which Lang reads en.
                string file = d.File("prefs.json", "{\"lang\":\"de\",\"concurrency\":40,\"showNews\":null,\"channel\":\"\"}");
                var p = LauncherPrefs.Load(file);
                Assert.Equal(16, p.EffectiveConcurrency);
                Assert.False(p.ShowNews);
                Assert.Null(p.Channel);
                Assert.Equal("de", p.MigrateLang());
                Assert.Equal("en", p.Lang);
                // A JSON array instead of an object loads as defaults, where ShowNews is true.
                File.WriteAllText(file, "[1]");
                Assert.True(LauncherPrefs.Load(file).ShowNews);
            }
        }
    }
}
