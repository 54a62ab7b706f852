/*
 * Checks the verify and blocks commands, which compare a game folder's loose files and packed rows
 * against recorded manifests and, for blocks, write new entries into the package. Each test seeds
 * a package through PkgTests.SeedPackage. It then either publishes a channel with packed rows and
 * updates, or writes package entries directly with PkgWriter. Finally it runs commands through
 * UpdateTests.Cli and asserts exit codes, printed counts and the package index bytes; exit code 1
 * marks a problem found or a refusal.
 */
using System.IO;
using System.Text;
using Launcher.Core;
using Launcher.Core.Pkg;
using Launcher.Core.Protocol;
using Xunit;

namespace Launcher.Tests
{
    public class VerifyTests
    {
        [Fact]
        public void Verify_FindsCorruptFileAndRepairFetchesIt_PackedRowsChecked()
        {
            using (var server = new TestHttpServer())
            using (var game = new TempDir())
            {
                PkgTests.SeedPackage(game.Path);
                var channel = TestChannel.Basic(server);
                // Packed entries are published apart from loose files; the update adds both rows
                // to the package, so its output counts two additions.
                channel.Packed["data\\pack\\p1.dat"] = Encoding.ASCII.GetBytes(new string('p', 3000));
                channel.Packed["data\\pack\\p2.dat"] = Encoding.ASCII.GetBytes("two");
                channel.Publish();
                Assert.Equal(0, UpdateTests.Update(game, server, out string updated));
                Assert.Contains("añadidos=2", updated);
                // --deep-all checks every packed row, and --pkg-report writes a summary file whose
                // first line is asserted below.
                Assert.Equal(0, UpdateTests.Cli(out string sound, "verify", "--dir", game.Path, "--deep-all", "--pkg-report", game.File("r.txt")));
                Assert.Contains("empaquetados: pkg: verificados=2 ok=2", sound);
                Assert.StartsWith("pkg: comprobados=2 ok=2 problemas=0", File.ReadAllText(game.File("r.txt")));

                // Overwriting b.txt makes plain verify exit 1 and list the path; --repair then
                // forces a fresh download of exactly that one file, restoring its published
                // content.
                File.WriteAllText(game.File("data/b.txt"), "x");
                Assert.Equal(1, UpdateTests.Cli(out string broken, "verify", "--dir", game.Path));
                Assert.Contains("\\data\\b.txt", broken);
                Assert.Equal(0, UpdateTests.Cli(out string repaired, "verify", "--dir", game.Path, "--repair", "--lang", "en", "--mirror", server.Url));
                Assert.Contains("forzados=1", repaired);
                Assert.Equal("b", File.ReadAllText(game.File("data/b.txt")));
                Assert.Equal(0, UpdateTests.Cli(out _, "verify", "--dir", game.Path));

                // Publishing with no packed rows makes the update delete the packed manifest, and
                // verify then prints no packed section at all.
                channel.Packed.Clear();
                channel.Publish();
                Assert.Equal(0, UpdateTests.Update(game, server, out _));
                Assert.False(File.Exists(new ClientPaths(game.Path).PackedManifestFile));
                Assert.Equal(0, UpdateTests.Cli(out string loose, "verify", "--dir", game.Path));
                Assert.DoesNotContain("empaquetados", loose);
            }
        }

        [Fact]
        public void Verify_ReportsRowsBeyondPkgSpAndEncryptedEntries()
        {
            using (var server = new TestHttpServer())
            using (var game = new TempDir())
            {
                PkgTests.SeedPackage(game.Path);
                // A 40-byte buffer beginning with GFC1 is written as a package entry; deep verify
                // counts it among the encrypted entries.
                var gfc1 = new byte[40];
                Encoding.ASCII.GetBytes("GFC1").CopyTo(gfc1, 0);
                var writer = new PkgWriter(game.Path, null, () => false);
                writer.Apply(new[] { new PackedWrite("enc.bin", 100, 1, 0, gfc1) });
                // a.txt holds the single byte 65 with its matching CRC, and the packed manifest
                // below records the same length 1 and CRC, so plain verify passes.
                writer.Apply(new[] { new PackedWrite("a.txt", 1, Crc32Util.Compute(new byte[] { 65 }), 0, new byte[] { 65 }) });
                Assert.Equal(0, UpdateTests.Cli(out string deep, "verify", "--dir", game.Path, "--deep-all"));
                Assert.Contains("cifrados=1", deep);

                PackedManifestFor(game, new ManifestEntry("a.txt", "t", 1, Crc32Util.Compute(new byte[] { 65 })));
                Assert.Equal(0, UpdateTests.Cli(out _, "verify", "--dir", game.Path));
                // pkg.sp has one row: a record in pkg002 is one the client discards.
                byte[] idx = File.ReadAllBytes(game.File("pkg.idx"));
                // Writes the 32-bit integer 2 into the raw index bytes at a fixed offset;
                // pkg002.pkg is then created as a copy, so the reported problem rests on pkg.sp
                // having one row, not on a missing package file.
                System.BitConverter.GetBytes(2).CopyTo(idx, 292 + 592 + 584);
                File.WriteAllBytes(game.File("pkg.idx"), idx);
                File.Copy(game.File("pkg001.pkg"), game.File("pkg002.pkg"));
                Assert.Equal(1, UpdateTests.Cli(out string beyond, "verify", "--dir", game.Path));
                Assert.Contains("INSERVIBLE a.txt apunta a pkg002", beyond);
            }
        }

        /// <summary>
        /// Saves a packed manifest holding only the given rows, so verify compares the package
        /// against exactly those entries.
        /// </summary>
        private static void PackedManifestFor(TempDir game, params ManifestEntry[] rows)
        {
            Launcher.Core.State.PackedManifest.FromEntries(new ClientPaths(game.Path).PackedManifestFile, rows).Save();
        }

        [Fact]
        public void Blocks_WritesBlocksAndRefusesAMismatchBeforeTouchingThePackage()
        {
            using (var game = new TempDir())
            using (var blocks = new TempDir())
            {
                PkgTests.SeedPackage(game.Path);
                byte[] one = Encoding.ASCII.GetBytes(new string('1', 500)), two = Encoding.ASCII.GetBytes("two");
                // Each .gfb file pairs the raw bytes with a payload: one.txt gets a deflated
                // payload, two.txt its raw bytes unchanged.
                File.WriteAllBytes(blocks.File("data/x/one.txt.gfb", ""), PkgTests.Gfb(one, PkgTests.Deflate(one)));
                File.WriteAllBytes(blocks.File("data/x/two.txt.gfb", ""), PkgTests.Gfb(two, two));
                // The manifest starts with a row count, then one line per file as
                // path:t:length:CRC.
                string list = blocks.File("list.txt", "2\n\\data\\x\\one.txt:t:500:" + Crc32Util.Compute(one) + "\n\\data\\x\\two.txt:t:3:" + Crc32Util.Compute(two) + "\n");
                Assert.Equal(0, UpdateTests.Cli(out string output, "blocks", "--dir", game.Path, "--blocks", blocks.Path, "--manifest", list));
                Assert.Contains("añadidos=2", output);
                var idx = PkgIndex.Load(game.File("pkg.idx"));
                var reader = new PkgReader(game.Path);
                Assert.True(idx.TryGet("data\\x\\one.txt", out PkgEntry e1) && reader.Verify(e1).Ok);
                Assert.True(idx.TryGet("data\\x\\two.txt", out PkgEntry e2) && reader.Verify(e2).Ok);

                byte[] before = File.ReadAllBytes(game.File("pkg.idx"));
                // The new manifest claims a CRC of 1 for one.txt, which its content does not have;
                // passed bz2-compressed, blocks must reject it and leave pkg.idx byte-identical,
                // so the check runs before any write.
                File.WriteAllText(list, "1\n\\data\\x\\one.txt:t:500:1\n");
                Assert.Equal(1, UpdateTests.Cli(out string refused, "blocks", "--dir", game.Path, "--blocks", blocks.Path, "--manifest", Bz2(list)));
                Assert.Contains("RECHAZADO", refused);
                Assert.Equal(before, File.ReadAllBytes(game.File("pkg.idx")));
            }
        }

        /// <summary>
        /// Writes a bzip2 copy beside the file and returns its path, so the blocks command is also
        /// exercised with a compressed manifest.
        /// </summary>
        private static string Bz2(string path)
        {
            File.WriteAllBytes(path + ".bz2", Bzip2Util.Compress(File.ReadAllBytes(path)));
            return path + ".bz2";
        }
    }
}
