using System;
using System.IO.Hashing;

namespace FirmWare
{
    class CRC32
    {
        /// <summary>
        /// Returns the standard CRC-32 of the first length bytes of data, 0 when length is 0.
        /// </summary>
        public static uint GetCRC32(byte[] data, int length)
        {
            return Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, 0, length));
        }
    }
}
