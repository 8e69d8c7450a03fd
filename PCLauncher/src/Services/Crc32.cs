/*
 * Computes a CRC-32 over a byte range. It consumes eight bytes per step through one precomputed
 * table of eight 256-entry sub-tables, then handles the leftover bytes one at a time. Update
 * inverts on entry and exit, so passing its previous result back in as crc continues the same
 * checksum across chunks, starting from 0.
 */
using System.Runtime.CompilerServices;

namespace PCLauncher.Services;

/// <summary>.NET 4.8 没有框架内置的 CRC-32，自己写一份最简单可控的实现
/// (IEEE 802.3 多项式，跟 zlib/gzip 用的那个一样)，不必为此引一个 NuGet 包。</summary>
internal static class Crc32
{
    /// <summary>
    /// Built once at type initialization and only read afterwards.
    /// </summary>
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        // slicing-by-8 表：8 个 256 项子表，共 8KB，换来一次性吞 8 字节。
        // t[0] 就是传统逐位表，t[k][i] = t[0][t[k-1][i] & 0xff] ^ (t[k-1][i] >> 8)
        var t = new uint[8 * 256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int j = 0; j < 8; j++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        for (int sub = 1; sub < 8; sub++)
            for (int i = 0; i < 256; i++)
            {
                uint prev = t[(sub - 1) * 256 + i];
                // Each entry of sub-table k extends entry i of sub-table k-1 by one more zero
                // byte, which lets one step fold in a byte eight positions ahead.
                t[sub * 256 + i] = t[prev & 0xFF] ^ (prev >> 8);
            }
        return t;
    }

    /// <summary>
    /// offset and count are not checked; a range past the buffer end throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static uint Update(uint crc, byte[] buffer, int offset, int count)
    {
        uint[] t = Table;
        uint c = ~crc;
        int end = offset + count;

        while (offset + 8 <= end)
        {
            // The bytes are read little-endian; only the first four are XORed with the running
            // value, because the register is 32 bits wide.
            uint d = (buffer[offset] | ((uint)buffer[offset + 1] << 8) |
                      ((uint)buffer[offset + 2] << 16) | ((uint)buffer[offset + 3] << 24)) ^ c;
            uint d2 = buffer[offset + 4] | ((uint)buffer[offset + 5] << 8) |
                      ((uint)buffer[offset + 6] << 16) | ((uint)buffer[offset + 7] << 24);
            // The offset 1792 is 7*256, sub-table 7, used for the earliest byte; each following
            // byte steps down one sub-table to t[0] for the eighth.
            c = t[1792 + (byte)d] ^ t[1536 + (byte)(d >> 8)] ^ t[1280 + (byte)(d >> 16)] ^ t[1024 + (byte)(d >> 24)]
              ^ t[768 + (byte)d2] ^ t[512 + (byte)(d2 >> 8)] ^ t[256 + (byte)(d2 >> 16)] ^ t[(byte)(d2 >> 24)];
            offset += 8;
        }

        // Handles the remaining 0 to 7 bytes; for example, a count of 13 takes one 8-byte step and
        // then 5 single-byte steps.
        while (offset < end)
            c = t[(byte)(c ^ buffer[offset++])] ^ (c >> 8);

        return ~c;
    }

    /// <summary>
    /// Always eight lowercase hex digits; for example 0x1A2B gives "00001a2b".
    /// </summary>
    public static string ToHex(uint crc) => crc.ToString("x8");
}
