/*
 * Writes and reads the narrow kind of TIFF this program uses: little-endian, uncompressed, one
 * 16-bit grayscale channel in a single strip. SaveTiff16 lays out a fixed header, a twelve-entry
 * directory, two resolution values and the raw pixel bytes at fixed offsets. ReadTiff16 accepts
 * files of that shape, checks the fields it needs against the caller's expected size, and copies
 * the pixel bytes into a caller-supplied buffer.
 */
using System;
using System.IO;

namespace F40Shared
{
    public static class Tiff
    {
        public static void SaveTiff16(string path, byte[] data, int width, int height)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var bw = new BinaryWriter(fs))
            {
                // Each directory entry is 12 bytes: tag, field type, count and a 4-byte value; for
                // SHORT fields the little-endian layout places the number in the first two bytes.
                void E(ushort tag, ushort type, uint count, uint val) { bw.Write(tag); bw.Write(type); bw.Write(count); bw.Write(val); }
                // Little-endian byte order mark, TIFF magic 42, first directory at offset 8, then
                // the entry count of 12.
                bw.Write((ushort)0x4949); bw.Write((ushort)42); bw.Write(8u); bw.Write((ushort)12);
                E(256,4,1,(uint)width); E(257,4,1,(uint)height); E(258,3,1,16); E(259,3,1,1);
                // The offsets are fixed: 8 header bytes plus 2 + 12×12 directory bytes end at 154,
                // and a 4-byte next-directory pointer reaches 158. The two 8-byte resolution
                // rationals then sit at 158 and 166, so the pixel data starts at 174.
                E(262,3,1,1); E(273,4,1,174); E(277,3,1,1); E(278,4,1,(uint)height);
                // The strip byte count assumes data holds width × height × 2 bytes; for example, 4
                // × 3 pixels give 24 bytes.
                E(279,4,1,(uint)(width * height * 2)); E(282,5,1,158); E(283,5,1,166); E(296,3,1,2);
                // A zero next-directory offset ends the directory chain; it is followed by the two
                // 72/1 rationals referenced by the resolution entries.
                bw.Write(0u); bw.Write(72u); bw.Write(1u); bw.Write(72u); bw.Write(1u);
                bw.Write(data);
            }
        }

        /// <summary>
        /// Reads a 16-bit single-channel little-endian TIFF into a pre-allocated byte array.
        /// The data buffer must be width * height * 2 bytes and is filled in-place.
        /// </summary>
        public static void ReadTiff16(string path, byte[] data, int width, int height)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (var br = new BinaryReader(fs))
            {
                ushort byteOrder = br.ReadUInt16();
                if (byteOrder != 0x4949)
                    throw new Exception("Unsupported TIFF format (only little-endian supported)");
                ushort magic = br.ReadUInt16();
                if (magic != 42)
                    throw new Exception("Invalid TIFF file");
                uint ifdOffset = br.ReadUInt32();

                fs.Seek(ifdOffset, SeekOrigin.Begin);
                ushort entryCount = br.ReadUInt16();
                int parsedWidth = 0, parsedHeight = 0;
                uint dataOffset = 0;
                uint byteCount = 0;

                // Entries with other tags are skipped. The 4-byte value is read for every tag, and
                // for a SHORT field it holds the number in its low bytes because the file is
                // little-endian.
                for (int i = 0; i < entryCount; i++)
                {
                    ushort tag = br.ReadUInt16();
                    ushort type = br.ReadUInt16();
                    uint count = br.ReadUInt32();
                    uint val = br.ReadUInt32();

                    switch (tag)
                    {
                        case 256: // ImageWidth
                            parsedWidth = (int)val;
                            break;
                        case 257: // ImageLength
                            parsedHeight = (int)val;
                            break;
                        case 258: // BitsPerSample
                            if (val != 16) throw new Exception("Only 16-bit TIFF supported");
                            break;
                        case 259: // Compression
                            if (val != 1) throw new Exception("Compressed TIFF not supported");
                            break;
                        case 273: // StripOffsets
                            dataOffset = val;
                            break;
                        case 277: // SamplesPerPixel
                            if (val != 1) throw new Exception("Only single-channel grayscale supported");
                            break;
                        case 279: // StripByteCounts
                            byteCount = val;
                            break;
                    }
                }

                // The caller's width and height must match the file exactly, and both the strip
                // offset and the byte count must be present and non-zero.
                if (width != parsedWidth || height != parsedHeight || dataOffset == 0 || byteCount == 0)
                    throw new Exception("Missing required TIFF fields");

                fs.Seek(dataOffset, SeekOrigin.Begin);
                // Reads data.Length bytes from the start of the strip; the stored byte count is
                // only checked for being non-zero.
                br.Read(data, 0, data.Length);
            }
        }
    }
}
