/*
 * Loads the launcher config in order of preference: the published launcher.json from the first
 * mirror that answers, then the copy saved in the state folder, then the copy embedded in the
 * executable. A published config is saved as the new copy only after it parses. ConfigLoadResult
 * records which source won, the mirror used and why the published one was not used, and compares
 * this launcher's version with the config's minimum and latest versions. Parse tolerates missing
 * sections and fields by keeping LauncherConfig's defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Launcher.Core.Diag;
using Launcher.Core.Net;
using Launcher.Core.Protocol;
using Launcher.Core.State;

namespace Launcher.Core.Config
{
    /// <summary>Resultado de cargar la config: cuál, de dónde y si pide actualizar el launcher.</summary>
    public sealed class ConfigLoadResult
    {
        /// <summary>La versión de este launcher.</summary>
        public const string LauncherVersion = "2.2.9";

        public ConfigLoadResult(LauncherConfig config, ConfigSource source, SignatureState signature, string mirrorUsed, string error)
        {
            Config = config;
            Source = source;
            Signature = signature;
            MirrorUsed = mirrorUsed;
            Error = error;
        }

        public LauncherConfig Config { get; }
        public ConfigSource Source { get; }
        public SignatureState Signature { get; }
        public string MirrorUsed { get; }
        /// <summary>Por qué no se usó la config publicada (null si se usó).</summary>
        public string Error { get; }

        /// <summary>Este launcher está por debajo de launcher.minVersion.</summary>
        public bool UpdateRequired { get { return CompareVersions(LauncherVersion, Config.Launcher.MinVersion) < 0; } }

        /// <summary>Este launcher está por debajo de launcher.latestVersion.</summary>
        public bool UpdateAvailable { get { return CompareVersions(LauncherVersion, Config.Launcher.LatestVersion) < 0; } }

        /// <summary>Compara números de versión separados por puntos ("2.10" &gt; "2.9"; lo que falta cuenta 0).</summary>
        public static int CompareVersions(string a, string b)
        {
            string[] pa = (a ?? string.Empty).Trim().Split('.');
            string[] pb = (b ?? string.Empty).Trim().Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int c = Number(i < pa.Length ? pa[i] : null).CompareTo(Number(i < pb.Length ? pb[i] : null));
                if (c != 0) return c;
            }
            return 0;
        }

        /// <summary>Los dígitos del principio del tramo ("9-beta" → 9); nada → 0.</summary>
        private static long Number(string part)
        {
            long n = 0;
            if (part == null) return 0;
            foreach (char c in part.Trim())
            {
                // Reading stops at the first non-digit, so "9-beta" gives 9. It also stops once
                // the value passes int.MaxValue, which keeps it within a long, so very long digit
                // runs cannot overflow.
                if (c < '0' || c > '9' || n > int.MaxValue) break;
                n = n * 10 + (c - '0');
            }
            return n;
        }
    }

    /// <summary>
    /// La config del launcher: la publicada (launcher.json en la raíz de los mirrors), la copia que se
    /// guardó de ella en la carpeta de estado, o la embebida en el exe, en ese orden.
    /// </summary>
    public static class ConfigLoader
    {
        public const string FileName = "launcher.json";

        public static string CacheFile { get { return Path.Combine(LauncherPaths.StateDir, FileName); } }

        public static LauncherConfig LoadEmbedded()
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Launcher.Config." + FileName))
            using (var reader = new StreamReader(s, Encoding.UTF8))
            {
                return Parse(reader.ReadToEnd());
            }
        }

        /// <param name="mirrors">Los de --mirror, o null para los de la config embebida.</param>
        public static async Task<ConfigLoadResult> LoadAsync(IReadOnlyList<string> mirrors, Log log, CancellationToken ct)
        {
            LauncherConfig embedded = LoadEmbedded();
            // Without --mirror, the mirrors of the embedded config are used.
            IReadOnlyList<string> list = mirrors ?? (IReadOnlyList<string>)embedded.Patch.Mirrors;
            string error = "sin mirrors";
            bool attempted = false;
            var usable = new List<string>();
            // Blank entries are dropped. If none remain, no network request is made, error stays
            // "sin mirrors" and the signature is reported as NotAttempted.
            foreach (string m in list) if (!string.IsNullOrWhiteSpace(m)) usable.Add(m);
            if (usable.Count > 0)
            {
                attempted = true;
                // Url is passed as a delegate, so the request for each mirror is built from that
                // mirror.
                FetchResult fetch = await new HttpDownloader(usable, log).FetchAsync(Url, ct, 1).ConfigureAwait(false);
                if (fetch.Ok)
                {
                    try
                    {
                        // A UTF-8 BOM is removed before parsing.
                        string json = Encoding.UTF8.GetString(fetch.Bytes).TrimStart('\uFEFF');
                        LauncherConfig remote = Parse(json);
                        // The copy is saved only after Parse succeeds, so a malformed download
                        // never replaces a good saved copy.
                        TrySaveCache(json, log);
                        log?.Info("config: " + FileName + " desde " + fetch.Mirror);
                        return new ConfigLoadResult(remote, ConfigSource.Remote, SignatureState.Missing, fetch.Mirror, null);
                    }
                    catch (Exception e)
                    {
                        // A downloaded file that cannot be parsed is handled like an unavailable
                        // one and falls through to the saved copy.
                        error = FileName + " ilegible desde " + fetch.Mirror + ": " + e.Message;
                    }
                }
                else
                {
                    error = FileName + " no disponible: " + (fetch.Error ?? fetch.Status.ToString());
                }
                log?.Warn("config: " + error);
            }

            try
            {
                if (File.Exists(CacheFile))
                {
                    LauncherConfig cached = Parse(File.ReadAllText(CacheFile, Encoding.UTF8));
                    log?.Info("config: copia guardada " + CacheFile);
                    // The saved copy carries the error that explains why the published config was
                    // not used.
                    return new ConfigLoadResult(cached, ConfigSource.Cache, SignatureState.Missing, null, error);
                }
            }
            catch (Exception e)
            {
                log?.Warn("config: copia guardada ilegible: " + e.Message);
            }
            log?.Info("config: embebida (" + error + ")");
            // The signature is Missing if a download was tried and NotAttempted if there were no
            // mirrors at all.
            return new ConfigLoadResult(embedded, ConfigSource.Embedded,
                attempted ? SignatureState.Missing : SignatureState.NotAttempted, null, error);
        }

        private static string Url(string mirror)
        {
            PatchChannel.SplitMirror(mirror, out string scheme, out string host);
            // launcher.json is requested at the host root, built only from the scheme and host
            // that SplitMirror returns.
            return scheme + "//" + host + "/" + FileName;
        }

        /// <summary>
        /// Failing to save the copy only logs a warning and never stops the load.
        /// </summary>
        private static void TrySaveCache(string json, Log log)
        {
            try
            {
                Directory.CreateDirectory(LauncherPaths.StateDir);
                AtomicFile.WriteAllText(CacheFile, json);
            }
            catch (Exception e) { log?.Warn("config: no se pudo guardar la copia: " + e.Message); }
        }

        /// <summary>
        /// Lee el JSON con la forma de <see cref="LauncherConfig.ToJsonObject"/>; lo que falta se queda
        /// con el valor por defecto. Lanza si no es un objeto JSON.
        /// </summary>
        public static LauncherConfig Parse(string json)
        {
            // JavaScriptSerializer returns a Dictionary for a JSON object. Arrays, strings or
            // numbers at the root fail the cast and throw FormatException, and malformed JSON
            // makes the serializer throw.
            var root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) throw new FormatException("la config no es un objeto JSON");
            var c = new LauncherConfig();
            object v;
            // A schema value that is not numeric makes Convert throw, which rejects the whole
            // config.
            if (root.TryGetValue("schema", out v) && v != null) c.Schema = Convert.ToInt32(v, CultureInfo.InvariantCulture);
            var launcher = Section(root, "launcher");
            c.Launcher.MinVersion = Str(launcher, "minVersion") ?? c.Launcher.MinVersion;
            c.Launcher.LatestVersion = Str(launcher, "latestVersion") ?? c.Launcher.LatestVersion;
            c.Launcher.Mandatory = Bool(launcher, "mandatory", c.Launcher.Mandatory);
            var patch = Section(root, "patch");
            // Only non-blank strings are added to the mirrors, trimmed. Anything else in the array
            // is skipped.
            if (patch.TryGetValue("mirrors", out v) && v is object[] mirrors)
                foreach (object m in mirrors) if (m is string s && s.Trim().Length > 0) c.Patch.Mirrors.Add(s.Trim());
            foreach (var kv in Section(patch, "channels")) if (kv.Value is string ch) c.Patch.Channels[kv.Key] = ch;
            c.Patch.ManifestSig = Bool(patch, "manifestSig", c.Patch.ManifestSig);
            c.Patch.IgnorePin = Bool(patch, "ignorePin", c.Patch.IgnorePin);
            var game = Section(root, "game");
            c.Game.Exe = Str(game, "exe") ?? c.Game.Exe;
            c.Game.Server = Str(game, "server") ?? c.Game.Server;
            c.Game.LangIni = Str(game, "langIni") ?? c.Game.LangIni;
            c.Game.TranslateEnabled = Bool(game, "translateEnabled", c.Game.TranslateEnabled);
            var urls = Section(root, "urls");
            c.Urls.News = Str(urls, "news") ?? c.Urls.News;
            c.Urls.Status = Str(urls, "status") ?? c.Urls.Status;
            c.Urls.Web = Str(urls, "web") ?? c.Urls.Web;
            c.Urls.Discord = Str(urls, "discord") ?? c.Urls.Discord;
            c.Urls.Guide = Str(urls, "guide") ?? c.Urls.Guide;
            c.Urls.Donate = Str(urls, "donate") ?? c.Urls.Donate;
            var ui = Section(root, "ui");
            c.Ui.Theme = Str(ui, "theme") ?? c.Ui.Theme;
            // Unlike the other fields, RemoteThemeUrl has no fallback, so a missing key leaves it
            // null.
            c.Ui.RemoteThemeUrl = Str(ui, "remoteThemeUrl");
            var maintenance = Section(root, "maintenance");
            c.Maintenance.Active = Bool(maintenance, "active", c.Maintenance.Active);
            foreach (var kv in Section(maintenance, "message")) if (kv.Value is string msg) c.Maintenance.Message[kv.Key] = msg;
            return c;
        }

        private static Dictionary<string, object> Section(Dictionary<string, object> parent, string key)
        {
            object v;
            // A missing section, or one that is not an object, becomes an empty dictionary, so
            // later lookups fall back to their defaults and never hit null.
            return parent.TryGetValue(key, out v) && v is Dictionary<string, object> d ? d : new Dictionary<string, object>();
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // A value of another JSON type, such as a number, is read as null, so the caller keeps
            // its default.
            return d.TryGetValue(key, out v) ? v as string : null;
        }

        private static bool Bool(Dictionary<string, object> d, string key, bool fallback)
        {
            object v;
            // Only a JSON true or false is accepted; a string such as "true" keeps the fallback.
            return d.TryGetValue(key, out v) && v is bool b ? b : fallback;
        }
    }
}
