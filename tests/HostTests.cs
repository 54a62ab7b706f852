/*
 * Checks two startup repairs in a temp folder. WebView2LoaderRepair restores the loader from a
 * .old copy, or removes a leftover .old, and RebornCleanup deletes a leftover _Launcher.exe. Notes
 * are matched against the Spanish text these helpers return.
 */
using System.IO;
using Launcher.Core.Host;
using Xunit;

namespace Launcher.Tests
{
    public class HostTests
    {
        [Fact]
        public void LoaderRepair_RestoresOldOrRemovesLeftover()
        {
            using (var d = new TempDir())
            {
                d.File("WebView2Loader.dll.old", "old");
                // With no loader but a .old copy, the copy is restored with its content.
                Assert.True(WebView2LoaderRepair.Ensure(d.Path).Restored);
                Assert.Equal("old", File.ReadAllText(d.File("WebView2Loader.dll")));
                d.File("WebView2Loader.dll.old", "stale");
                // With a loader already present, a new .old is deleted and the loader keeps its
                // content. A third run reports no change.
                var r = WebView2LoaderRepair.Ensure(d.Path);
                Assert.True(r.OldRemoved);
                Assert.False(File.Exists(d.File("WebView2Loader.dll.old")));
                Assert.Equal("old", File.ReadAllText(d.File("WebView2Loader.dll")));
                Assert.Equal("loader: sin cambios", WebView2LoaderRepair.Ensure(d.Path).ToString());
            }
        }

        [Fact]
        public void RebornCleanup_RemovesThePreviousCopy()
        {
            using (var d = new TempDir())
            {
                // With no _Launcher.exe, the note says there is no previous copy.
                Assert.Contains("sin copia anterior", RebornCleanup.Run(false, d.Path, null, 0));
                d.File("_Launcher.exe", "previous");
                // A relaunch whose parent has already gone: nothing to wait for.
                string note = RebornCleanup.Run(true, d.Path, null, int.MaxValue - 1);
                Assert.Contains("padre " + (int.MaxValue - 1) + " cerrado", note);
                Assert.False(File.Exists(d.File("_Launcher.exe")));
                d.File("_Launcher.exe", "left over");
                // Outside a relaunch, a leftover copy is deleted as well.
                Assert.Contains("borrado", RebornCleanup.Run(false, d.Path, null, 0));
                Assert.False(File.Exists(d.File("_Launcher.exe")));
            }
        }
    }
}
