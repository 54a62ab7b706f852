using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Launcher.Core.State;

namespace Launcher.Core.Pkg
{
    /// <summary>
    /// launcher/state/pkg_waste.json: los bytes huérfanos que las tandas dejan en los contenedores
    /// (los bloques sustituidos siguen ocupando sitio; no hay compactación).
    /// </summary>
    public sealed class PkgWaste
    {
        /// <summary>Fracción del paquete a partir de la cual la basura merece un aviso.</summary>
        public const double Threshold = 0.15;

        public int Batches { get; private set; }
        public long OrphanBytes { get; private set; }

        /// <summary>Sin fichero o ilegible: cero tandas.</summary>
        public static PkgWaste Load(string path)
        {
            var w = new PkgWaste();
            try
            {
                if (!File.Exists(path)) return w;
                var map = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                if (map == null) return w;
                object v;
                if (map.TryGetValue("batches", out v)) w.Batches = Convert.ToInt32(v, CultureInfo.InvariantCulture);
                if (map.TryGetValue("orphanBytes", out v)) w.OrphanBytes = Convert.ToInt64(v, CultureInfo.InvariantCulture);
            }
            catch { /* contador ilegible: se empieza de cero */ }
            return w;
        }

        /// <summary>Anota una tanda aplicada y lo que dejó huérfano.</summary>
        public void Add(long orphanBytes)
        {
            Batches++;
            OrphanBytes += Math.Max(0, orphanBytes);
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            AtomicFile.WriteAllText(path, new JavaScriptSerializer().Serialize(
                new Dictionary<string, object> { ["batches"] = Batches, ["orphanBytes"] = OrphanBytes }));
        }

        public bool IsOverThreshold(long packageBytes)
        {
            return packageBytes > 0 && OrphanBytes > packageBytes * Threshold;
        }

        /// <summary>Lo que ocupan los contenedores pkgNNN.pkg de la carpeta del juego.</summary>
        public static long PackageBytes(string gameDir)
        {
            long total = 0;
            if (!Directory.Exists(gameDir)) return 0;
            foreach (string f in Directory.GetFiles(gameDir, "pkg*.pkg"))
            {
                if (Regex.IsMatch(Path.GetFileName(f), "^pkg[0-9]{3,}\\.pkg$", RegexOptions.IgnoreCase)) total += new FileInfo(f).Length;
            }
            return total;
        }
    }
}
