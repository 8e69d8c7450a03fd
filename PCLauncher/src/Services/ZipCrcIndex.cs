/*
 * Builds a map from entry name to CRC32 and uncompressed size by reading a zip file's central
 * directory directly. It finds the end record by scanning the file's tail backwards and follows
 * the Zip64 locator when the classic fields are maxed out. It then walks every central header in
 * order. A bad signature returns null, and so does any exception, which is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PCLauncher.Services
{
    /// <summary>
    /// 读 zip 中央目录（含 Zip64）得到每个条目的 CRC32 与解压长度；net48 的 ZipArchiveEntry 不给 CRC。
    /// 键与 ZipArchiveEntry.FullName 相同（标志位 11 为 UTF-8，否则系统默认代码页）。
    /// </summary>
    internal static class ZipCrcIndex
    {
        /// <summary>
        /// Holds the values stored in the central directory; Size is the uncompressed length.
        /// </summary>
        public struct Info
        {
            public uint Crc32;
            public long Size;
        }

        /// <summary>读不出中央目录时返回 null。</summary>
        public static Dictionary<string, Info> TryRead(string zipPath)
        {
            try
            {
                using var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var br = new BinaryReader(fs);
                // 末尾目录记录（EOCD）在最后 22+65535 字节内
                int tailLen = (int)Math.Min(fs.Length, 22 + 65535);
                // A file shorter than this window is read whole, e.g. a 500-byte zip reads all 500
                // bytes.
                fs.Seek(-tailLen, SeekOrigin.End);
                byte[] tail = br.ReadBytes(tailLen);
                int eocd = -1;
                // The scan starts at the last offset where a 22-byte record fits and stops at the
                // first match from the end.
                for (int i = tailLen - 22; i >= 0; i--)
                    if (BitConverter.ToUInt32(tail, i) == 0x06054b50) { eocd = i; break; }
                if (eocd < 0) return null;
                long eocdPos = fs.Length - tailLen + eocd;
                // The total entry count is read from offset 10 of the record and the directory
                // start from offset 16; either one at its maximum means the real value is in the
                // Zip64 record.
                long count = BitConverter.ToUInt16(tail, eocd + 10);
                long cdOffset = BitConverter.ToUInt32(tail, eocd + 16);
                if (count == 0xFFFF || cdOffset == 0xFFFFFFFF)
                {
                    // Zip64：EOCD 前 20 字节是定位器，指向 Zip64 EOCD
                    fs.Seek(eocdPos - 20, SeekOrigin.Begin);
                    if (br.ReadUInt32() != 0x07064b50) return null;
                    // Skips the locator's disk field; the next 8 bytes give the absolute position
                    // of the Zip64 record.
                    br.ReadUInt32();
                    fs.Seek(br.ReadInt64(), SeekOrigin.Begin);
                    if (br.ReadUInt32() != 0x06064b50) return null;
                    // Skips the record size, both version fields, both disk fields and this disk's
                    // entry count, landing on the total entry count; the directory size after it
                    // is discarded.
                    fs.Seek(28, SeekOrigin.Current);
                    count = br.ReadInt64();
                    br.ReadInt64();
                    cdOffset = br.ReadInt64();
                }

                var map = new Dictionary<string, Info>(StringComparer.Ordinal);
                fs.Seek(cdOffset, SeekOrigin.Begin);
                for (long n = 0; n < count; n++)
                {
                    if (br.ReadUInt32() != 0x02014b50) return null;
                    // Skips the two version fields; below, 6 bytes cover method, time and date,
                    // the compressed size is discarded, and 12 bytes cover disk start, attributes
                    // and the local header offset.
                    fs.Seek(4, SeekOrigin.Current);
                    ushort flags = br.ReadUInt16();
                    fs.Seek(6, SeekOrigin.Current);
                    uint crc = br.ReadUInt32();
                    br.ReadUInt32();
                    long size = br.ReadUInt32();
                    int nameLen = br.ReadUInt16(), extraLen = br.ReadUInt16(), commentLen = br.ReadUInt16();
                    fs.Seek(12, SeekOrigin.Current);
                    byte[] name = br.ReadBytes(nameLen);
                    byte[] extra = br.ReadBytes(extraLen);
                    // Skipping the comment leaves the stream on the next central header.
                    fs.Seek(commentLen, SeekOrigin.Current);
                    // Only the uncompressed size is checked for the Zip64 marker; when it is maxed
                    // out, the extra field supplies the 64-bit value.
                    if (size == 0xFFFFFFFF)
                    {
                        // Zip64 额外字段(0x0001)：第一个 8 字节就是解压长度
                        for (int p = 0; p + 4 <= extra.Length;)
                        {
                            ushort id = BitConverter.ToUInt16(extra, p), len = BitConverter.ToUInt16(extra, p + 2);
                            if (id == 0x0001 && len >= 8) { size = BitConverter.ToInt64(extra, p + 4); break; }
                            // Other extra blocks are skipped by their declared length; if no Zip64
                            // block is found, size keeps the 32-bit maximum value.
                            p += 4 + len;
                        }
                    }
                    Encoding enc = (flags & 0x0800) != 0 ? Encoding.UTF8 : Encoding.Default;
                    // A name repeated in the directory keeps the later entry's values.
                    map[enc.GetString(name)] = new Info { Crc32 = crc, Size = size };
                }
                return map;
            }
            catch (Exception ex)
            {
                Logger.Warn("读取 zip 中央目录失败: " + ex.Message);
                return null;
            }
        }
    }
}
