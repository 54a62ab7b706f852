/*
 * Exercises the package store end to end in scratch folders. SeedPackage lays down an empty index,
 * a size list and a first container. PkgWriter.Apply adds or replaces entries, and PkgIndex,
 * PkgReader and PkgSp read the result back. The helpers build the inputs: Write turns text into a
 * PackedWrite carrying the plain size and CRC-32, Deflate produces raw deflate blocks, and Gfb
 * wraps a block in the 32-byte header that GfbBlock parses. Each test seeds its own folder, so the
 * writer always starts from one empty container numbered 1. TestChannel reuses Gfb and Deflate to
 * publish packed files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Launcher.Core.Pkg;
using Launcher.Core.Protocol;
using Xunit;

namespace Launcher.Tests
{
    public class PkgTests
    {
        /// <summary>An empty package as the writer expects it: idx header, one pkg.sp row, empty pkg001.pkg.</summary>
        internal static void SeedPackage(string dir)
        {
            // The header is 292 zero bytes with the ASCII marker PackVer01 at offset 260.
            // Index_SkipsInvalidRecordsAndRejectsBadHeader shows that PkgIndex.Load throws if the
            // byte at offset 288 is nonzero or the marker is missing.
            var head = new byte[292];
            Encoding.ASCII.GetBytes("PackVer01").CopyTo(head, 260);
            File.WriteAllBytes(Path.Combine(dir, "pkg.idx"), head);
            // The single row starts at 0 to match the empty container written next, because the
            // tests later expect this row to equal the container's real length on disk.
            File.WriteAllText(Path.Combine(dir, "pkg.sp"), "pkg001.pkg 0\n");
            File.WriteAllBytes(Path.Combine(dir, "pkg001.pkg"), new byte[0]);
        }

        internal static byte[] Deflate(byte[] plain)
        {
            var ms = new MemoryStream();
            // The using block must end before ToArray so that disposing the DeflateStream flushes
            // the final block. leaveOpen keeps ms usable afterwards.
            using (var d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(plain, 0, plain.Length);
            return ms.ToArray();
        }

        private static PackedWrite Write(string path, string text, bool compress = true)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            // Size and CRC always describe the plain text, whether the stored block is deflated or
            // the raw bytes.
            return new PackedWrite(path, plain.Length, Crc32Util.Compute(plain), 1234, compress ? Deflate(plain) : plain);
        }

        /// <summary>A .gfb file: 32-byte header and the block.</summary>
        internal static byte[] Gfb(byte[] plain, byte[] block, ushort flags = 0)
        {
            // Fields are written in host byte order by BitConverter. The magic is at 0, version 1
            // at 4, flags at 6, plain size at 8, plain CRC at 12, and a 64-bit 5678 at 16, which
            // Gfb_ParseInspectAndCrossCheck reads back as MTime. The block length is at 24, the
            // block CRC at 28, and the block itself starts at 32.
            var raw = new byte[32 + block.Length];
            Encoding.ASCII.GetBytes("GFB1").CopyTo(raw, 0);
            BitConverter.GetBytes((ushort)1).CopyTo(raw, 4);
            BitConverter.GetBytes(flags).CopyTo(raw, 6);
            BitConverter.GetBytes(plain.Length).CopyTo(raw, 8);
            BitConverter.GetBytes(Crc32Util.Compute(plain)).CopyTo(raw, 12);
            BitConverter.GetBytes(5678L).CopyTo(raw, 16);
            BitConverter.GetBytes(block.Length).CopyTo(raw, 24);
            BitConverter.GetBytes(Crc32Util.Compute(block)).CopyTo(raw, 28);
            block.CopyTo(raw, 32);
            return raw;
        }

        /// <summary>
        /// Passes null and a callback that returns false. Writer_NewContainerWhenFull_AndSpGuard
        /// shows that a callback returning true makes Apply throw InvalidOperationException.
        /// </summary>
        private static PkgWriter Writer(string dir) => new PkgWriter(dir, null, () => false);

        [Fact]
        public void Writer_ReplacesAndAdds_ReadBackAndVerified()
        {
            using (var d = new TempDir())
            {
                SeedPackage(d.Path);
                // The first batch adds both entries, one deflated and one stored raw because
                // compress is false.
                var first = Writer(d.Path).Apply(new[] { Write("data\\a.txt", "first version of a, first version of a"), Write("b.txt", "raw", false) });
                Assert.Equal(2, first.Added);
                // Paths match regardless of case and slash direction, so Data/A.TXT replaces
                // data\a.txt. The old bytes stay in the container, which is why OrphanBytes is
                // positive.
                var second = Writer(d.Path).Apply(new[] { Write("Data/A.TXT", "second version"), Write("data\\sub\\c.ini", "c") });
                Assert.Equal(1, second.Replaced);
                Assert.Equal(1, second.Added);
                Assert.True(second.OrphanBytes > 0);

                var idx = PkgIndex.Load(Path.Combine(d.Path, "pkg.idx"));
                // Three entries remain. a.txt now has the second version's size and still lives in
                // container 1.
                Assert.Equal(3, idx.Count);
                Assert.True(idx.TryGet("data\\a.txt", out PkgEntry a));
                Assert.Equal("second version".Length, a.UncompSize);
                Assert.Equal(1, a.PkgNumber);
                Assert.True(idx.Contains("data\\sub\\c.ini"));
                var reader = new PkgReader(d.Path);
                // Verify must pass for both deflated and raw entries. The key is passed as the
                // failure message.
                foreach (var e in idx.Entries) Assert.True(reader.Verify(e.Value).Ok, e.Key);
                // After two appends pkg.sp still has a single row, and its number equals the
                // container's size on disk.
                Assert.Equal("pkg001.pkg " + new FileInfo(Path.Combine(d.Path, "pkg001.pkg")).Length, File.ReadAllText(Path.Combine(d.Path, "pkg.sp")).Trim());
                // Two paths in one batch that differ only in case are rejected with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => Writer(d.Path).Apply(new[] { Write("x", "1"), Write("X", "2") }));
            }
        }

        [Fact]
        public void Writer_NewContainerWhenFull_AndSpGuard()
        {
            using (var d = new TempDir())
            {
                SeedPackage(d.Path);
                // With a 40-byte limit, the first 30-byte raw entry fits in container 1. The
                // second would bring it to 60 bytes, so Apply opens container 2 and adds a second
                // row to pkg.sp.
                new PkgWriter(d.Path, null, () => false, 40).Apply(new[] { Write("a", new string('a', 30), false) });
                var r = new PkgWriter(d.Path, null, () => false, 40).Apply(new[] { Write("b", new string('b', 30), false) });
                Assert.Equal(2, r.ContainerNumber);
                Assert.True(r.ContainerIsNew);
                Assert.Equal(2, PkgSp.Load(Path.Combine(d.Path, "pkg.sp")).Count);

                // A pkg.sp that jumps from container 1 to 3 is treated as corrupt, so Apply throws
                // InvalidDataException.
                File.WriteAllText(Path.Combine(d.Path, "pkg.sp"), "pkg001.pkg 30\npkg003.pkg 0\n");
                Assert.Throws<InvalidDataException>(() => Writer(d.Path).Apply(new[] { Write("c", "c") }));
                // The callback check fires before pkg.sp is examined, because the corrupt pkg.sp
                // is still in place yet the exception is InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => new PkgWriter(d.Path, null, () => true).Apply(new[] { Write("c", "c") }));
            }
        }

        [Fact]
        public void Recover_UndoesBatchInterruptedBeforeCommit()
        {
            using (var d = new TempDir())
            {
                SeedPackage(d.Path);
                // These snapshots, taken after one committed batch, are the baseline that Recover
                // must restore exactly.
                Writer(d.Path).Apply(new[] { Write("keep.txt", "kept content") });
                string idxPath = Path.Combine(d.Path, "pkg.idx");
                byte[] idxBefore = File.ReadAllBytes(idxPath);
                string spBefore = File.ReadAllText(Path.Combine(d.Path, "pkg.sp"));
                long contBefore = new FileInfo(Path.Combine(d.Path, "pkg001.pkg")).Length;

                // pkg.idx held open: the batch stops after the container and pkg.sp, before COMMIT,
                // and its own undo cannot open the index either, so the journal stays behind.
                using (new FileStream(idxPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The failure arrives as some IOException subtype, hence ThrowsAny rather than
                    // Throws.
                    Assert.ThrowsAny<IOException>(() => Writer(d.Path).Apply(new[] { Write("keep.txt", "replacement"), Write("new.txt", "n") }));
                }
                string journal = PkgWriter.DefaultJournalPath(d.Path);
                Assert.True(File.Exists(journal));
                // While the journal is left behind, every new batch is refused.
                Assert.Throws<InvalidOperationException>(() => Writer(d.Path).Apply(new[] { Write("z", "z") }));

                // Recover rolls back the uncommitted batch: index bytes, pkg.sp text and container
                // length all match the snapshots. The journal is deleted, so a second call reports
                // that there was none.
                PkgRecovery rec = PkgWriter.Recover(journal);
                Assert.True(rec.HadJournal);
                Assert.False(rec.WasCommitted);
                Assert.False(File.Exists(journal));
                Assert.Equal(idxBefore, File.ReadAllBytes(idxPath));
                Assert.Equal(spBefore, File.ReadAllText(Path.Combine(d.Path, "pkg.sp")));
                Assert.Equal(contBefore, new FileInfo(Path.Combine(d.Path, "pkg001.pkg")).Length);
                Assert.False(PkgWriter.Recover(journal).HadJournal);
            }
        }

        [Fact]
        public void Reader_FlagsCorruptMissingAndEncryptedBlocks()
        {
            using (var d = new TempDir())
            {
                SeedPackage(d.Path);
                // A 40-byte block beginning with GFC1 is stored as enc.bin, and Verify reports it
                // as EncryptedNoKey.
                var gfc1 = new byte[40];
                Encoding.ASCII.GetBytes("GFC1").CopyTo(gfc1, 0);
                Writer(d.Path).Apply(new[] { Write("a.txt", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"), Write("b.txt", "raw bytes", false),
                    new PackedWrite("enc.bin", 100, 1, 0, gfc1) });
                var idx = PkgIndex.Load(Path.Combine(d.Path, "pkg.idx"));
                var reader = new PkgReader(d.Path);
                idx.TryGet("a.txt", out PkgEntry a);
                idx.TryGet("b.txt", out PkgEntry b);
                idx.TryGet("enc.bin", out PkgEntry enc);
                Assert.Equal(PkgStatus.EncryptedNoKey, reader.Verify(enc).Status);

                string cont = Path.Combine(d.Path, "pkg001.pkg");
                byte[] bytes = File.ReadAllBytes(cont);
                // Flipping each block's first byte makes the raw entry fail only by CRC. The
                // deflated entry might fail either inflation or the CRC, so for it the test only
                // requires not Ok.
                bytes[b.Offset] ^= 0xFF;
                bytes[a.Offset] ^= 0xFF;
                File.WriteAllBytes(cont, bytes);
                Assert.Equal(PkgStatus.CrcMismatch, reader.Verify(b).Status);
                Assert.False(reader.Verify(a).Ok);

                // An offset equal to the container length gives OutOfRange, and a container number
                // with no file gives PkgFileMissing.
                var outside = a; outside.Offset = bytes.Length;
                Assert.Equal(PkgStatus.OutOfRange, reader.Verify(outside).Status);
                var elsewhere = a; elsewhere.PkgNumber = 9;
                Assert.Equal(PkgStatus.PkgFileMissing, reader.Verify(elsewhere).Status);
            }
        }

        [Fact]
        public void Index_SkipsInvalidRecordsAndRejectsBadHeader()
        {
            using (var d = new TempDir())
            {
                SeedPackage(d.Path);
                Writer(d.Path).Apply(new[] { Write("a", "a"), Write("b", "b") });
                string idxPath = Path.Combine(d.Path, "pkg.idx");
                byte[] raw = File.ReadAllBytes(idxPath);
                // The first record begins right after the 292-byte header. Writing -1 into its
                // first four bytes makes Load skip it and count it in SkippedInvalid, so one of
                // the two entries remains.
                BitConverter.GetBytes(-1).CopyTo(raw, 292);
                File.WriteAllBytes(idxPath, raw);
                var idx = PkgIndex.Load(idxPath);
                Assert.Equal(1, idx.Count);
                Assert.Equal(1, idx.SkippedInvalid);

                // A nonzero byte at offset 288 invalidates the whole index rather than skipping
                // records. An all-zero 300-byte file lacks the marker and is rejected the same
                // way.
                raw[288] = 1;
                File.WriteAllBytes(idxPath, raw);
                Assert.Throws<InvalidDataException>(() => PkgIndex.Load(idxPath));
                File.WriteAllBytes(idxPath, new byte[300]);
                Assert.Throws<InvalidDataException>(() => PkgIndex.Load(idxPath));
            }
        }

        [Fact]
        public void Gfb_ParseInspectAndCrossCheck()
        {
            using (var d = new TempDir())
            {
                byte[] plain = Encoding.ASCII.GetBytes("hello hello hello hello");
                byte[] raw = Gfb(plain, Deflate(plain));
                string path = d.File("a.gfb");
                File.WriteAllBytes(path, raw);
                // Inspect reads a .gfb from disk and Parse from bytes. ToPackedWrite given a
                // manifest row cross-checks plain size and CRC, so the row with CRC 1 throws.
                // BlockLength excludes the 32-byte header.
                var row = new ManifestEntry("data\\a.txt", "t", plain.Length, Crc32Util.Compute(plain));
                GfbFile head = GfbBlock.Inspect(path);
                Assert.Equal(plain.Length, head.PlainSize);
                PackedWrite w = head.ToPackedWrite("data\\a.txt", row);
                Assert.Equal(raw.Length - 32, w.BlockLength);
                Assert.Throws<InvalidDataException>(() => head.ToPackedWrite("data\\a.txt", new ManifestEntry("data\\a.txt", "t", plain.Length, 1)));
                Assert.Equal(5678L, GfbBlock.Parse(raw, "x").ToPackedWrite("a").MTime);
            }
        }

        [Theory]
        [InlineData("magic")]
        [InlineData("short")]
        [InlineData("long")]
        [InlineData("crc")]
        [InlineData("flag")]
        public void Gfb_Rejections(string fault)
        {
            // Each case breaks one rule, and both Parse and Inspect must reject it. The cases are:
            // wrong magic, one byte short of or past the declared block length, a flipped block
            // byte so the block CRC fails, or the encrypted flag set.
            byte[] plain = Encoding.ASCII.GetBytes("plain data");
            byte[] raw = Gfb(plain, plain);
            if (fault == "magic") raw[0] = (byte)'X';
            if (fault == "short") Array.Resize(ref raw, raw.Length - 1);
            if (fault == "long") Array.Resize(ref raw, raw.Length + 1);
            if (fault == "crc") raw[33] ^= 1;
            if (fault == "flag") raw = Gfb(plain, plain, GfbBlock.FlagEncrypted);
            Assert.Throws<InvalidDataException>(() => GfbBlock.Parse(raw, "x.gfb"));
            using (var d = new TempDir())
            {
                File.WriteAllBytes(d.File("x.gfb"), raw);
                Assert.Throws<InvalidDataException>(() => GfbBlock.Inspect(d.File("x.gfb")));
            }
        }
    }
}
