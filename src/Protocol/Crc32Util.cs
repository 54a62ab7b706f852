using System;
using System.IO;

namespace Launcher.Core.Protocol
{
    /// <summary>
    /// CRC32 with the reflected 0xEDB88320 polynomial; the state is inverted with
    /// 0xFFFFFFFF on the way in and on the way out.
    /// </summary>
    public static class Crc32Util
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                t[i] = crc;
            }
            return t;
        }

        /// <summary>
        /// Continues CRC over a following chunk. Starting from crc=0, feeding chunks one
        /// after another produces the same value as if they were one single array.
        /// </summary>
        public static uint Update(uint crc, byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            // Removing the final inversion of the previous call lets chunks be chained; a start
            // value of 0 becomes the standard initial 0xFFFFFFFF.
            uint state = crc ^ 0xFFFFFFFFu;
            // Offset and count are not checked; a range past the buffer throws
            // IndexOutOfRangeException from the loop.
            int end = offset + count;
            for (int i = offset; i < end; i++)
                state = Table[(int)((state ^ buffer[i]) & 0xFF)] ^ (state >> 8);
            return state ^ 0xFFFFFFFFu;
        }

        public static uint Compute(byte[] data)
        {
            // Throws NullReferenceException on null data, because data.Length is read before
            // Update checks its buffer.
            return Update(0, data, 0, data.Length);
        }

        /// <summary>
        /// Reads the file in chunks of 64 KB to avoid loading everything in memory.
        /// </summary>
        public static uint ComputeFile(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                return ComputeStream(stream);
        }

        public static uint ComputeStream(Stream stream)
        {
            uint crc = 0;
            byte[] buffer = new byte[65536];
            int read;
            // A short read is fine: only the bytes actually read are fed to the CRC.
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                crc = Update(crc, buffer, 0, read);
            return crc;
        }
    }
}
