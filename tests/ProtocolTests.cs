/*
 * Unit tests for the patch protocol helpers: parsing and serializing manifests, building channel
 * URLs, and computing CRC-32. The URL tests pin the time, so the query string is always
 * 202401021530, from 2024-01-02 15:30.
 */
using System;
using System.IO;
using Launcher.Core.Protocol;
using Xunit;

namespace Launcher.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void Manifest_ParsesFromTheRightAndDropsBadLines()
        {
            // The leading count line is not relied on, and fields are split from the right so a
            // path may contain colons, as C:x shows. bad:line has too few fields, a::5: has an
            // empty CRC, and -:t:-1:2 has a negative size, so only two rows survive. Trailing
            // spaces after 4294967295 are tolerated.
            var rows = ManifestParser.Parse("3\r\nC:x:1:2:3\n\\data\\a b.pak:20240101:10:4294967295  \nbad:line\na::5:\n-:t:-1:2\n");
            Assert.Equal(2, rows.Count);
            Assert.Equal("C:x", rows[0].Path);
            Assert.Equal(3u, rows[0].Crc32);
            Assert.Equal("\\data\\a b.pak", rows[1].Path);
            Assert.Equal(10, rows[1].Size);
            // Key drops the leading backslash. The round-trip test shows that it also lowercases
            // and turns slashes into backslashes.
            Assert.Equal("data\\a b.pak", rows[1].Key);
        }

        [Fact]
        public void Manifest_SerializeRoundTripsThroughBz2()
        {
            var rows = new[] { new ManifestEntry("/Data/A.bin", "t1", 5, 7), new ManifestEntry("b", "", 0, 0) };
            string text = ManifestParser.Serialize(rows);
            // Serialize writes the row count first. Each row then reproduces exactly through
            // ToString, including an empty time field.
            Assert.StartsWith("2\n", text);
            var back = ManifestParser.ParseBz2(new MemoryStream(Bzip2Util.Compress(System.Text.Encoding.UTF8.GetBytes(text))));
            Assert.Equal(new[] { "/Data/A.bin:t1:5:7", "b::0:0" }, new[] { back[0].ToString(), back[1].ToString() });
            Assert.Equal("data\\a.bin", back[0].Key);
        }

        [Theory]
        [InlineData("http://h:8080/", "game", "v1", "a b/c.txt", "http://h:8080/game/v1/a%20b/c.txt?202401021530")]
        [InlineData("h/path", "/game/", "/v1/", "/x", "http://h/game/v1/x?202401021530")]
        [InlineData("https://h", "game", "", "\\data\\x.pak", "https://h/game/data/x.pak?202401021530")]
        public void BuildUrl_Shapes(string mirror, string root, string sub, string leaf, string expected)
        {
            // A mirror without a scheme gets http, slashes around each part collapse, and an empty
            // sub-path is skipped. Backslashes become slashes and spaces are percent-encoded.
            Assert.Equal(expected, PatchChannel.BuildUrl(mirror, root, sub, leaf, new DateTime(2024, 1, 2, 15, 30, 0)));
        }

        [Fact]
        public void Channel_VersionAndFallbackSubPaths()
        {
            var at = new DateTime(2024, 1, 2, 15, 30, 0);
            var ch = new PatchChannel("live");
            // Before SetVersion the sub-path is CompressionGameData. SetVersion trims spaces and
            // slashes, file URLs gain .bz2 and packed ones .gfb. SetFallbackSubPath clears Version
            // and returns to CompressionGameData.
            Assert.Equal("http://m/live/CompressionGameData/version.txt?202401021530", ch.BuildVersionUrl("m", at));
            ch.SetVersion(" /v123/ ");
            Assert.Equal("http://m/live/v123/data/a.pak.bz2?202401021530", ch.BuildFileUrl("m", "data\\a.pak", at));
            Assert.Equal("http://m/live/v123/data/a.pak.gfb?202401021530", ch.BuildPackedFileUrl("m", "data\\a.pak", at));
            ch.SetFallbackSubPath();
            Assert.Null(ch.Version);
            Assert.Equal("http://m/live/CompressionGameData/GameDataFileList.txt.bz2?202401021530", ch.BuildUrl("m", PatchChannel.ManifestLeaf, at));
        }

        [Fact]
        public void Crc32_ChainsAndMatchesKnownValue()
        {
            byte[] data = System.Text.Encoding.ASCII.GetBytes("123456789");
            // 0xCBF43926 is the standard CRC-32 check value for 123456789. Running Update from
            // seed 0 over two slices must match Compute on the whole buffer.
            Assert.Equal(0xCBF43926u, Crc32Util.Compute(data));
            Assert.Equal(0xCBF43926u, Crc32Util.Update(Crc32Util.Update(0, data, 0, 4), data, 4, 5));
        }
    }
}
