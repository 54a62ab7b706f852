/*
 * Checks the UI strings. Tx fills a message's arguments or falls back to its text, the UI language
 * is resolved from preference and culture, a strings file in a folder overrides the embedded one,
 * and ClientSettings keys and values are validated. The last test makes the English and Spanish
 * tables cover every used key. UsedKeys scans FallbackForm.cs and page.html in the source tree,
 * builds keys from several enums, and invokes each public static Msg factory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Launcher.Core.Config;
using Launcher.Core.Game;
using Launcher.Core.Lang;
using Launcher.Core.Update;
using Launcher.Core.Web;
using Xunit;

namespace Launcher.Tests
{
    public class LangTests
    {
        [Fact]
        public void Tx_FillsArgsForKnownKeyAndFallsBackToText()
        {
            UiStrings en = UiLanguage.Load("en", null);
            // A known key is translated with its argument filled in, while the UiText's own Text
            // stays Spanish. An unknown key falls back to that text, Raw text passes through, and
            // null gives an empty string.
            Assert.Equal("Invalid user: vacío", en.Tx(Msg.BadUser("vacío")));
            Assert.Equal("usuario no válido: vacío", Msg.BadUser("vacío").Text);
            Assert.Equal("plain", en.Tx(new UiText("no.such.key", "plain", new object[] { 1 })));
            Assert.Equal("raw", en.Tx(UiText.Raw("raw")));
            Assert.Equal(string.Empty, en.Tx(null));
            // 1572864 bytes is 1.5 × 1048576, so sizes show as binary megabytes with one decimal.
            Assert.Equal("Downloading 3 file(s) (1.5 MB)", en.Tx(Msg.DownloadingFiles(3, 1572864)));
            // Language codes load without regard to case.
            Assert.Equal("Descargando…", UiLanguage.Load("ES", null).T("state.Downloading"));
        }

        [Theory]
        [InlineData("es", "en-US", "es")]
        [InlineData(" ES ", "en-US", "es")]
        [InlineData("fr", "es-ES", "es")]
        [InlineData(null, "es-MX", "es")]
        [InlineData("fr", "fr-FR", "en")]
        [InlineData("", "de-DE", "en")]
        public void Resolve_PreferenceThenCultureThenEnglish(string pref, string culture, string expected)
        {
            // A supported preference wins, whether trimmed or in any case. Failing that, the
            // culture's language is used if supported, and English is the last fallback, as fr
            // with fr-FR shows.
            Assert.Equal(expected, UiStrings.Resolve(pref, new CultureInfo(culture)));
        }

        [Fact]
        public void Override_ReplacesOneStringAndKeepsTheRest()
        {
            using (var d = new TempDir())
            {
                // Override files are named strings.<lang>.txt and use key = value lines with #
                // comments. They may also add keys.
                d.File("strings.es.txt", "# local\ntools.retry = Otra vez\nnew.key = nueva\n");
                UiStrings es = UiLanguage.Load("es", d.Path);
                Assert.Equal("Otra vez", es.T("tools.retry"));
                Assert.Equal("nueva", es.T("new.key"));
                Assert.Equal("Cancelar", es.T("tools.cancel"));
                // The Spanish override does not touch English, and an unknown language falls back
                // to English strings.
                Assert.Equal("Cancel", UiLanguage.Load("en", d.Path).T("tools.cancel"));
                Assert.Equal("Retry", UiLanguage.Load("xx", d.Path).T("tools.retry"));
            }
        }

        [Theory]
        [InlineData("Nope", 1, "msg.settingNotAllowed")]
        [InlineData("ShadowLevel", null, "msg.settingEmpty")]
        [InlineData("ShadowLevel", "abc", "msg.settingNotNumber")]
        [InlineData("ShadowLevel", "2.5", "msg.settingNotInteger")]
        [InlineData("ShadowLevel", "4", "msg.settingOutOfRange")]
        public void ClientSettings_RejectionsCarryTheirKeys(string key, object value, string msgKey)
        {
            // Each rejection carries its own key and the setting name as its first argument. The
            // rows cover an unknown name, null, text, a fraction, and 4, which is out of range for
            // ShadowLevel.
            Assert.False(ClientSettings.TryNormalizeText(key, value, out _, out UiText error));
            Assert.Equal(msgKey, error.Key);
            Assert.Equal(key, error.Args[0]);
        }

        [Theory]
        [InlineData("BGMValoume", 1, "1.0")]
        [InlineData("FullScreenMode", true, "1")]
        [InlineData("ScreenWidth", "1.6e3", "1600")]
        public void ClientSettings_Normalizes(string key, object value, string expected)
        {
            // A float setting gets one decimal (1 gives "1.0"), a boolean becomes "1", and an
            // integer accepts exponent form (1.6e3 gives 1600).
            Assert.True(ClientSettings.TryNormalizeText(key, value, out string normalized, out UiText error));
            Assert.Null(error);
            Assert.Equal(expected, normalized);
        }

        /// <summary>
        /// Parses an embedded table. Each line with '=' past the first char and no leading # gives
        /// a trimmed key and value, and later duplicates overwrite earlier ones.
        /// </summary>
        private static Dictionary<string, string> Table(string lang)
        {
            var table = new Dictionary<string, string>();
            using (var s = typeof(UiStrings).Assembly.GetManifestResourceStream("Launcher.Lang.strings." + lang + ".txt"))
            using (var r = new StreamReader(s))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !line.StartsWith("#")) table[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return table;
        }

        private static IEnumerable<string> UsedKeys()
        {
            // Walks up from the test binaries' folder to the folder that holds the source tree,
            // recognised by FallbackForm.cs.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "Launcher", "UI", "FallbackForm.cs"))) dir = Path.GetDirectoryName(dir);
            string form = File.ReadAllText(Path.Combine(dir, "src", "Launcher", "UI", "FallbackForm.cs"));
            // Form keys appear as _s.T("...") or _s.F("..."). Page keys appear as t("...") or
            // data-key="...". Only one of the two page groups matches, so joining them yields the
            // key.
            foreach (Match m in Regex.Matches(form, "_s\\.(?:T|F)\\(\"([^\"]+)\"")) yield return m.Groups[1].Value;
            string page = File.ReadAllText(Path.Combine(dir, "src", "Launcher", "UI", "page.html"));
            foreach (Match m in Regex.Matches(page, "\\bt\\(\"([^\"]+)\"|data-key=\"([^\"]+)\"")) yield return m.Groups[1].Value + m.Groups[2].Value;
            // Enum keys are a prefix plus each member name, so a new member needs a string in both
            // tables.
            foreach (var n in Enum.GetNames(typeof(SessionState))) yield return "state." + n;
            foreach (var n in Enum.GetNames(typeof(IntegrityStatus))) yield return "foot.integrity." + n;
            foreach (var n in Enum.GetNames(typeof(ConfigSource))) yield return "foot.source." + n;
            foreach (var n in Enum.GetNames(typeof(SignatureState))) yield return "foot.sig." + n;
            foreach (var t in NewsClientTags()) yield return "news.tag." + t;
            foreach (MethodInfo m in typeof(Msg).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                // Every public static Msg method is called with "x" for strings, 1L for longs and
                // 1 otherwise, and the key of the returned UiText is collected.
                object[] args = m.GetParameters().Select(p => p.ParameterType == typeof(string) ? (object)"x"
                    : p.ParameterType == typeof(long) ? (object)1L : (object)1).ToArray();
                yield return ((UiText)m.Invoke(null, args)).Key;
            }
        }

        private static string[] NewsClientTags()
        {
            // When the type is not in the assembly, a fixed list of four tags is used. Otherwise
            // its public static Tags field supplies them.
            var t = typeof(UiStrings).Assembly.GetType("Launcher.Core.Web.NewsClient");
            return t == null ? new[] { "update", "event", "maintenance", "info" } : (string[])t.GetField("Tags").GetValue(null);
        }

        [Theory]
        [InlineData("en")]
        [InlineData("es")]
        public void EveryUsedKeyHasAString(string lang)
        {
            var table = Table(lang);
            // Keys ending in a dot are prefixes completed at run time and are skipped. Each
            // missing key is listed once.
            var missing = UsedKeys().Where(k => !k.EndsWith(".") && !table.ContainsKey(k)).Distinct().ToList();
            Assert.Empty(missing);
            Assert.Contains("news.tag.update", UsedKeys());
        }
    }
}
