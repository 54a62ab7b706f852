using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Launcher.Core.Protocol
{
    /// <summary>
    /// Parses the manifest into rows, without deciding anything: embedded blanks, backslashes,
    /// slashes, duplicates and extra lines are kept exactly as they are.
    /// <para>
    /// The first line is the number of following lines; it does not participate in the
    /// comparison in any way.
    /// </para>
    /// </summary>
    public static class ManifestParser
    {
        /// <summary>
        /// Reads one line at a time and trims line breaks, spaces and tabs on the right.
        /// </summary>
        public static IReadOnlyList<ManifestEntry> Parse(string text)
        {
            using (StringReader reader = new StringReader(text))
                return Parse(reader);
        }

        public static IReadOnlyList<ManifestEntry> Parse(TextReader reader)
        {
            List<ManifestEntry> entries = new List<ManifestEntry>();
            string line;
            // ReadLine already strips the line break; the TrimEnd below also removes trailing
            // spaces and tabs, while leading blanks stay part of the path.
            while ((line = reader.ReadLine()) != null)
            {
                line = line.TrimEnd('\r', '\n', ' ', '\t');
                if (line.Length == 0) continue;
                // The count on the first line has no colons, so it fails here like any other
                // malformed row.
                if (TryParseLine(line, out ManifestEntry entry)) entries.Add(entry);
                // the count on the first line and any malformed line are dropped like that, with no message
            }
            return entries;
        }

        /// <summary>
        /// Cuts from the right: timestamp, size and crc32 have a fixed shape and carry no “:”,
        /// so what is left on the left is the path in full, wherever the “:” are in it.
        /// Returns false if there are not at least three separators.
        /// </summary>
        public static bool TryParseLine(string line, out ManifestEntry entry)
        {
            entry = null;
            int p4 = line.LastIndexOf(':');
            // Zero means the colon is the first character, so the path would be empty; negative
            // means there is none.
            if (p4 <= 0) return false;
            int p3 = line.LastIndexOf(':', p4 - 1);
            if (p3 <= 0) return false;
            // The separators are found right to left; any extra colons end up in the path, so
            // "C:x:1:2:3" gives the path "C:x".
            int p2 = line.LastIndexOf(':', p3 - 1);
            if (p2 <= 0) return false;

            // The timestamp is neither checked nor parsed and may be empty.
            string path = line.Substring(0, p2);
            string timestamp = line.Substring(p2 + 1, p3 - p2 - 1);
            string sizeText = line.Substring(p3 + 1, p4 - p3 - 1);
            string crcText = line.Substring(p4 + 1);

            // Sizes and CRC32 are plain decimal numbers: no sign, no hex, no spaces.
            if (!long.TryParse(sizeText, NumberStyles.None, CultureInfo.InvariantCulture, out long size)) return false;
            // NumberStyles.None also rejects an empty field, so "a::5:" fails on the CRC.
            if (!uint.TryParse(crcText, NumberStyles.None, CultureInfo.InvariantCulture, out uint crc)) return false;
            if (path.Length == 0) return false;

            entry = new ManifestEntry(path, timestamp, size, crc);
            return true;
        }

        /// <summary>
        /// Decompresses the bzip2 stream with Bzip2Util and parses the text.
        /// </summary>
        public static IReadOnlyList<ManifestEntry> ParseBz2(Stream bz2Stream)
        {
            // UTF-8 without a BOM is expected, but detection stays on, so a BOM in the stream is
            // honoured and dropped.
            using (System.IO.Stream text = Bzip2Util.OpenDecompress(bz2Stream))
            using (StreamReader reader = new StreamReader(text, new UTF8Encoding(false), true))
                return Parse(reader);
        }

        /// <summary>
        /// The count on the first line and one line per entry.
        /// </summary>
        public static string Serialize(IEnumerable<ManifestEntry> entries)
        {
            StringBuilder sb = new StringBuilder();
            // The lines are collected first so the count can be written ahead of them in a single
            // pass.
            List<string> lines = new List<string>();
            foreach (ManifestEntry entry in entries) lines.Add(entry.ToString());
            // Lines end with '\n' only, with no '\r'.
            sb.Append(lines.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (string line in lines) sb.Append(line).Append('\n');
            return sb.ToString();
        }
    }
}
