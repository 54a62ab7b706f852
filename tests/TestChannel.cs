/*
 * Holds the files of a fake patch channel and, on each Publish, writes them to the test server
 * under a new version folder: v1, v2 and so on. Files under data\translate go into a plain-text
 * translate list and the rest into a bzip2 manifest. Every file is also served bzip2-compressed
 * with a .bz2 suffix. Packed entries add a PKG manifest and .gfb blocks built with the PkgTests
 * helpers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Launcher.Core.Protocol;

namespace Launcher.Tests
{
    /// <summary>Publishes a channel on a TestHttpServer in the layout the launcher requests.</summary>
    public sealed class TestChannel
    {
        public TestChannel(TestHttpServer server) { Server = server; }

        public TestHttpServer Server { get; }
        public string Root { get; set; } = "live";
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        public Dictionary<string, byte[]> Packed { get; } = new Dictionary<string, byte[]>();
        public string MinVersion { get; set; } = "0.0.0";
        public bool Maintenance { get; set; }
        public int Version { get; private set; }

        public TestChannel Add(string path, string text) { Files[path] = Encoding.UTF8.GetBytes(text); return this; }

        public static TestChannel Basic(TestHttpServer server) => new TestChannel(server)
            .Add("GrandFantasia.exe", "game").Add("data\\maps\\a.map", new string('a', 5000))
            .Add("data\\b.txt", "b").Add("data\\Translate_EN\\T_Item.ini", "items");

        /// <summary>
        /// Each row has a leading backslash, the fixed time t, the byte length and the CRC-32 of
        /// the contents.
        /// </summary>
        private static string Row(string path, byte[] data) => "\\" + path + ":t:" + data.Length + ":" + Crc32Util.Compute(data);

        /// <summary>Writes launcher.json, version.txt, the manifests and every file under a new version.</summary>
        public string Publish()
        {
            // Version is incremented first, so the first Publish creates v1. version.txt under
            // CompressionGameData names this folder.
            string v = "v" + (++Version);
            string dir = Root + "/" + v + "/";
            // launcher.json maps both en and es to the same root and carries the minimum launcher
            // version and the maintenance flag.
            Server.Put("launcher.json", "{\"launcher\":{\"minVersion\":\"" + MinVersion + "\"},\"patch\":{\"channels\":{\"en\":\"" + Root + "\",\"es\":\"" + Root + "\"}}," +
                "\"game\":{\"server\":\"127.0.0.1,6543\"},\"maintenance\":{\"active\":" + (Maintenance ? "true" : "false") + ",\"message\":{\"en\":\"down\"}}}");
            Server.Put(Root + "/CompressionGameData/version.txt", v);
            // The key is lowercased before the prefix test, so data\Translate_EN also matches.
            var loose = Files.Where(f => !f.Key.ToLowerInvariant().StartsWith("data\\translate")).ToList();
            var translate = Files.Where(f => f.Key.ToLowerInvariant().StartsWith("data\\translate")).ToList();
            // Only the main manifest starts with a count line; the translate and PKG lists have
            // none.
            Server.Put(dir + "GameDataFileList.txt.bz2", Bzip2Util.Compress(Encoding.UTF8.GetBytes(
                loose.Count + "\n" + string.Join("", loose.Select(f => Row(f.Key, f.Value) + "\n")))));
            Server.Put(dir + "data/Translate/GameDataTranslateFileList.txt", string.Join("\n", translate.Select(f => Row(f.Key, f.Value))));
            foreach (var f in Files) Server.Put(dir + f.Key.Replace('\\', '/') + ".bz2", Bzip2Util.Compress(f.Value));
            if (Packed.Count > 0)
            {
                Server.Put(dir + "GameDataFileList_PKG.txt.bz2", Bzip2Util.Compress(Encoding.UTF8.GetBytes(
                    string.Join("\n", Packed.Select(f => Row(f.Key, f.Value))))));
                foreach (var f in Packed) Server.Put(dir + f.Key.Replace('\\', '/') + ".gfb", PkgTests.Gfb(f.Value, PkgTests.Deflate(f.Value)));
            }
            return dir;
        }
    }
}
