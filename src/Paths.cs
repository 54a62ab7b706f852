/*
 * Builds every file and folder path the launcher uses from one game directory. ClientPaths derives
 * each location from the directory it is given. Mutable launcher data goes under a "launcher"
 * subfolder with logs, state, tmp and ui children, while game files stay at the top level.
 * LauncherPaths exposes one shared instance rooted at the running executable's folder, plus a
 * per-user local data folder. Only EnsureDir creates anything on disk.
 */
using System;
using System.IO;

namespace Launcher.Core
{
    public static class LauncherPaths
    {
        /// <summary>
        /// The trim keeps the value free of a trailing separator, but only the primary separator is
        /// removed here; ClientPaths trims both kinds again when building Default.
        /// </summary>
        public static string GameDir { get; } = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        public static ClientPaths Default { get; } = new ClientPaths(GameDir);
        public static string StateRoot => Default.StateRoot;
        public static string LogsDir => Default.LogsDir;
        public static string StateDir => Default.StateDir;
        public static string TmpDir => Default.TmpDir;
        public static string UiOverrideDir => Default.UiOverrideDir;
        public static string LocalAppDataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordaRa");
        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, and the argument is
        /// returned so a caller can create and use a folder in one expression.
        /// </summary>
        public static string EnsureDir(string dir) { Directory.CreateDirectory(dir); return dir; }
    }

    public sealed class ClientPaths
    {
        public ClientPaths(string gameDir)
        {
            // Normalizing to an absolute path with no trailing separator keeps derived paths
            // stable: "C:\Game\" and "C:\Game" both give "C:\Game\launcher".
            GameDir = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        public string GameDir { get; }
        public string StateRoot => Path.Combine(GameDir, "launcher");
        public string LogsDir => Path.Combine(StateRoot, "logs");
        public string StateDir => Path.Combine(StateRoot, "state");
        public string TmpDir => Path.Combine(StateRoot, "tmp");
        public string UiOverrideDir => Path.Combine(StateRoot, "ui");
        public string AppliedManifestFile => Path.Combine(StateDir, "applied_manifest.txt");
        public string JournalFile => Path.Combine(StateDir, "journal.log");
        public string PackedManifestFile => Path.Combine(StateDir, "packed_manifest.txt");
        public string VersionFile => Path.Combine(StateDir, "version.txt");
        public string NativeOldManifestFile => Path.Combine(GameDir, "GameDataFileList_old.txt");
        public string PkgIndexFile => Path.Combine(GameDir, "pkg.idx");
        public string PkgJournalFile => Path.Combine(StateDir, "pkg_journal.log");
        public string PkgWasteFile => Path.Combine(StateDir, "pkg_waste.json");
        public string DeletesIniFile => Path.Combine(GameDir, "deletes.ini");
        public string PatchServerIniFile => Path.Combine(GameDir, "PatchServer.ini");
        public string PrefsFile => Path.Combine(StateDir, "prefs.json");
        public string SelfUpdateStateFile => Path.Combine(StateDir, "selfupdate.json");
        public string LauncherExeFile => Path.Combine(GameDir, "Launcher.exe");
        public string RebornExeFile => Path.Combine(GameDir, "_Launcher.exe");
        public string LoaderFile => Path.Combine(GameDir, "WebView2Loader.dll");
        public string LoaderOldFile => Path.Combine(GameDir, "WebView2Loader.dll.old");
        public string ConnectIniFile => Path.Combine(GameDir, "connect.ini");
        /// <summary>
        /// A blank name falls back to the default ini, and any other name is trimmed and resolved
        /// inside the game folder.
        /// </summary>
        public string LangIniFile(string langIniName) => Path.Combine(GameDir,
            string.IsNullOrWhiteSpace(langIniName) ? "GFFeatures.ini" : langIniName.Trim());
        public string GameExeFile(string exeName) => Path.Combine(GameDir,
            string.IsNullOrWhiteSpace(exeName) ? "GrandFantasia.exe" : exeName.Trim());
        /// <summary>
        /// Leading slashes are stripped because Path.Combine would otherwise treat the entry as
        /// rooted and drop GameDir; "/data/a.pak" becomes GameDir\data\a.pak.
        /// </summary>
        public string Resolve(string manifestPath) =>
            Path.Combine(GameDir, manifestPath.TrimStart('\\', '/').Replace('/', '\\'));
    }
}
