using System;
using System.Globalization;

namespace Launcher.Core.Protocol
{
    /// <summary>
    /// One manifest line:  relative path “:” timestamp “:” size “:” crc32.
    /// The CRC32 is the one computed by Crc32Util.
    /// </summary>
    public sealed class ManifestEntry
    {
        /// <summary>
        /// Stores the values as given; the path is kept unnormalized, so the key is derived from it
        /// on every read.
        /// </summary>
        public ManifestEntry(string path, string timestamp, long size, uint crc32)
        {
            Path = path;
            Timestamp = timestamp;
            Size = size;
            Crc32 = crc32;
        }

        /// <summary>As it comes in the manifest.</summary>
        public string Path { get; }

        /// <summary>
        /// The modified date of the entry, kept as the string the manifest carries.
        /// </summary>
        public string Timestamp { get; }

        public long Size { get; }
        public uint Crc32 { get; }

        /// <summary>
        /// The key of the final map: lower case, leading slashes removed and forward
        /// slashes turned into backslashes, so that differently written paths to the
        /// same file compare equal.
        /// </summary>
        public string Key => NormalizeKey(Path);

        public static string NormalizeKey(string path)
        {
            // Example: "/Data/Maps/a.bin" becomes "data\maps\a.bin". Only leading slashes are
            // trimmed; a trailing one stays.
            return path.TrimStart('\\', '/').Replace('/', '\\').ToLowerInvariant();
        }

        public override string ToString()
        {
            // Writes the same four-field shape that TryParseLine cuts from the right, with
            // invariant-culture numbers, so a round trip gives an equal entry.
            return Path + ":" + Timestamp + ":" +
                   Size.ToString(CultureInfo.InvariantCulture) + ":" +
                   Crc32.ToString(CultureInfo.InvariantCulture);
        }
    }
}
