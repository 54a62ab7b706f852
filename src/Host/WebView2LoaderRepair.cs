using System;
using System.IO;

namespace Launcher.Core.Host
{
    /// <summary>
    /// Repara el WebView2Loader.dll tras un cambio de loader a medias (SelfUpdater.ApplyLoaderFile):
    /// si solo quedó el .old se devuelve a su sitio; un .old junto a un loader presente se borra.
    /// </summary>
    public static class WebView2LoaderRepair
    {
        public sealed class Result
        {
            public bool Restored { get; set; }
            public bool OldRemoved { get; set; }
            public string Error { get; set; }

            public override string ToString()
            {
                return "loader: " + (Restored ? "restaurado desde .old" : OldRemoved ? ".old sobrante borrado" : "sin cambios")
                    + (Error != null ? " (" + Error + ")" : string.Empty);
            }
        }

        public static Result Ensure(string gameDir)
        {
            var paths = new ClientPaths(gameDir);
            var r = new Result();
            if (!File.Exists(paths.LoaderOldFile)) return r;
            try
            {
                if (!File.Exists(paths.LoaderFile))
                {
                    File.Move(paths.LoaderOldFile, paths.LoaderFile);
                    r.Restored = true;
                }
                else
                {
                    File.SetAttributes(paths.LoaderOldFile, FileAttributes.Normal);
                    File.Delete(paths.LoaderOldFile);
                    r.OldRemoved = true;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                r.Error = e.Message;
            }
            return r;
        }
    }
}
