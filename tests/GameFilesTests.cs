/*
 * Covers the launcher's writers for the game's ini files: connect.ini server lines, the
 * GFFeatures.ini language and translate switches, the byte-preserving IniDocument, and the
 * chat-tab cleanup in client.ini. Each writer is checked for the content it produces and for
 * returning false when the file already holds the requested value. Files live in temp folders.
 * Inputs built through code page 28591 map each char to one byte.
 */
using System.IO;
using System.Text;
using Launcher.Core.Game;
using Xunit;

namespace Launcher.Tests
{
    public class GameFilesTests
    {
        [Theory]
        [InlineData("127.0.0.1,6543", true)]
        [InlineData(" a,b,80 ", true)]
        [InlineData("host", false)]
        [InlineData("host,", false)]
        [InlineData(",80", false)]
        [InlineData("host,0", false)]
        [InlineData("host,65536", false)]
        [InlineData("host,+80", false)]
        [InlineData("ho st,80", false)]
        [InlineData("h\"x,80", false)]
        public void ConnectIni_ValidatesServer(string server, bool ok)
        {
            // A server is host and port separated by a comma, with a port from 1 to 65535 in plain
            // digits. Surrounding spaces are trimmed, more than one comma is accepted, and inner
            // spaces or quotes are rejected. The out error is null exactly when the server is
            // valid.
            Assert.Equal(ok, ConnectIni.IsValidServer(server, out string error));
            Assert.Equal(ok, error == null);
        }

        [Fact]
        public void ConnectIni_WritesOnceAndRewritesOnlyOnChange()
        {
            using (var d = new TempDir())
            {
                // The first write trims the value, returns true and leaves a single LF-terminated
                // Server line.
                Assert.True(ConnectIni.Write(d.Path, " 127.0.0.1,6543 "));
                Assert.Equal("Server=127.0.0.1,6543\n", File.ReadAllText(d.File("connect.ini")));
                // Writing the same value returns false, so nothing is rewritten. A changed value
                // returns true, and an invalid one throws ArgumentException, leaving h,1 in place.
                Assert.False(ConnectIni.Write(d.Path, "127.0.0.1,6543"));
                Assert.Equal("127.0.0.1,6543", ConnectIni.ReadServer(d.Path));
                Assert.True(ConnectIni.Write(d.Path, "h,1"));
                Assert.Throws<System.ArgumentException>(() => ConnectIni.Write(d.Path, "bad"));
                Assert.Equal("h,1", ConnectIni.ReadServer(d.Path));
            }
        }

        [Fact]
        public void LangIni_WritesLangAndSwitchKeepingOtherKeys()
        {
            using (var d = new TempDir())
            {
                // The comment, the extra key in [Language] and the [GFF_Translate] section must
                // all survive the rewrite.
                string ini = d.File("GFFeatures.ini", "; comment\r\n[Language]\r\nLang=EN\r\nOther=1\r\n[GFF_Translate]\r\nEnable=1\r\n");
                // " es " is trimmed and upper-cased to ES, and the false argument turns Enable to
                // 0. The identical second call changes nothing and returns false.
                Assert.True(LangIni.WriteClientLanguage(ini, " es ", false));
                Assert.Equal("; comment\r\n[Language]\r\nLang=ES\r\nOther=1\r\n[GFF_Translate]\r\nEnable=0\r\n", File.ReadAllText(ini));
                Assert.False(LangIni.WriteClientLanguage(ini, "ES", false));
                Assert.True(LangIni.WriteTranslateEnabled(ini, true));
                // Read returns the code lower case although the file holds ES. Write refuses a
                // code outside the supported set. Setting names match without regard to case, so
                // "enable" finds Enable=1.
                Assert.Equal("es", LangIni.Read(ini));
                Assert.Throws<System.ArgumentException>(() => LangIni.Write(ini, "de"));
                Assert.Equal("1", LangIni.ReadTranslateSetting(ini, "enable"));
            }
        }

        [Theory]
        [InlineData("es", "data\\Translate_ES")]
        [InlineData(" TW ", "data\\Translate_TW")]
        [InlineData("xx", "data\\Translate")]
        [InlineData(null, "data\\Translate")]
        public void LangIni_TranslateDirName(string lang, string expected)
        {
            // Known codes are trimmed and upper-cased into a Translate_XX folder. Unknown or null
            // codes get the plain data\Translate folder.
            Assert.Equal(expected, LangIni.TranslateDirName(lang));
        }

        [Fact]
        public void Ini_RoundTripsBytesAndInsertsKeysInPlace()
        {
            using (var d = new TempDir())
            {
                string path = d.File("client.ini");
                // The bytes begin with a UTF-8 byte order mark read as Latin-1, have a blank line
                // between sections, end without a newline and hold two high bytes. Load followed
                // by Save must reproduce them exactly.
                byte[] raw = Encoding.GetEncoding(28591).GetBytes("ï»¿[A]\nx=1\n\n[B]\ny=\xba\xee");
                File.WriteAllBytes(path, raw);
                var doc = IniDocument.Load(path);
                doc.Save(path);
                Assert.Equal(raw, File.ReadAllBytes(path));

                // Set matches names without regard to case and returns true only on a change. A
                // new key goes after its section's last key, before the blank line. A new section
                // is appended after a blank separator, and the missing final newline is added.
                // Substring(3) skips the three byte-order-mark chars.
                Assert.True(doc.Set("a", "z", "2"));
                Assert.False(doc.Set("B", "Y", "\xba\xee"));
                Assert.True(doc.Set("C", "k", "v"));
                Assert.Equal("[A]\nx=1\nz=2\n\n[B]\ny=\xba\xee\n\n[C]\nk=v\n", doc.ToString().Substring(3));
                // Removing [B] with its blank line leaves a single blank line between [A] and [C],
                // and key names match without regard to case here too.
                Assert.True(doc.RemoveSection("B"));
                Assert.True(doc.RemoveKey("A", "X"));
                Assert.Equal("[A]\nz=2\n\n[C]\nk=v\n", doc.ToString().Substring(3));
            }
        }

        [Fact]
        public void ChatTabsFix_RemovesOnlyRetailNames()
        {
            using (var d = new TempDir())
            {
                string path = d.File("client.ini");
                // With no file, the fix reports NoFile.
                Assert.Equal(ChatTabsFixState.NoFile, ChatTabsFix.Apply(path));
                var sb = new StringBuilder("[Option]\r\nA=1\r\n[Channel]\r\n");
                // Builds a [Channel] section holding the four retail names with their values, then
                // ChannelVersion and an unrelated Keep key.
                for (int i = 0; i < 4; i++) sb.Append("ChannelGroupName" + (i + 1) + "=" + ChatTabsFix.RetailTwNames[i] + "\r\nChannelGroupValue" + (i + 1) + "=7\r\n");
                sb.Append("ChannelVersion=3\r\nKeep=1\r\n");
                // When even one of the four names differs from the retail set, the result is
                // Custom.
                File.WriteAllBytes(path, Encoding.GetEncoding(28591).GetBytes(sb.ToString().Replace("Name4=" + ChatTabsFix.RetailTwNames[3], "Name4=Mine")));
                Assert.Equal(ChatTabsFixState.Custom, ChatTabsFix.Apply(path));
                File.WriteAllBytes(path, Encoding.GetEncoding(28591).GetBytes(sb.ToString()));
                Assert.Equal(ChatTabsFixState.Removed, ChatTabsFix.Apply(path));
                Assert.Equal("[Option]\r\nA=1\r\n[Channel]\r\nKeep=1\r\n", File.ReadAllText(path));
                Assert.Equal(ChatTabsFixState.NoSection, ChatTabsFix.Apply(path));
            }
        }
    }
}
