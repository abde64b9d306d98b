/*
 * The JPEG headers that RFC 2435 leaves out of the RTP payload, rebuilt so that a frame's scan
 * data becomes a decodable baseline JPEG: quantisation tables (sent in-band, or made from the Q
 * factor as in the RFC's appendix A), the frame header, the restart interval, the standard Huffman
 * tables of ITU T.81 annex K.3 and the scan header.
 */
using System.IO;

namespace VelmeRio
{
    internal static class JpegHeaders
    {
        // ITU T.81 tables K.1 and K.2, in natural (row by row) order.
        private static readonly byte[] LumaQuantizer =
        {
            16, 11, 10, 16, 24, 40, 51, 61,
            12, 12, 14, 19, 26, 58, 60, 55,
            14, 13, 16, 24, 40, 57, 69, 56,
            14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77,
            24, 35, 55, 64, 81, 104, 113, 92,
            49, 64, 78, 87, 103, 121, 120, 101,
            72, 92, 95, 98, 112, 100, 103, 99
        };
        private static readonly byte[] ChromaQuantizer =
        {
            17, 18, 24, 47, 99, 99, 99, 99,
            18, 21, 26, 66, 99, 99, 99, 99,
            24, 26, 56, 99, 99, 99, 99, 99,
            47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99
        };
        // The natural index of each zig-zag position, the order DQT holds its values in.
        private static readonly byte[] ZigZag =
        {
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
            12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
            58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63
        };

        // ITU T.81 table K.3: the number of codes of each length 1 to 16, then the symbols.
        private static readonly byte[] LumaDcCounts = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly byte[] ChromaDcCounts = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcSymbols = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        private static readonly byte[] LumaAcCounts = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        private static readonly byte[] LumaAcSymbols =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
            0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0,
            0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49,
            0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69,
            0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7,
            0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5,
            0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa
        };
        private static readonly byte[] ChromaAcCounts = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        private static readonly byte[] ChromaAcSymbols =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
            0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0,
            0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48,
            0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68,
            0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5,
            0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3,
            0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa
        };

        /// <summary>
        /// The luma then chroma table, 64 bytes each in zig-zag order, for a Q factor of 1 to 127:
        /// the standard tables scaled as in RFC 2435 appendix A (Q 50 gives them unscaled).
        /// </summary>
        public static byte[] MakeTables(int q)
        {
            int factor = q < 1 ? 1 : (q > 99 ? 99 : q);
            int scale = factor < 50 ? 5000 / factor : 200 - factor * 2;
            byte[] tables = new byte[128];
            for (int i = 0; i < 64; i++)
            {
                tables[i] = Scale(LumaQuantizer[ZigZag[i]], scale);
                tables[64 + i] = Scale(ChromaQuantizer[ZigZag[i]], scale);
            }
            return tables;
        } // End-of MakeTables().

        private static byte Scale(int value, int scale)
        {
            int scaled = (value * scale + 50) / 100;
            return (byte)(scaled < 1 ? 1 : (scaled > 255 ? 255 : scaled));
        } // End-of Scale().

        /// <summary>
        /// SOI up to the scan header, for type 0 (4:2:2) or 1 (4:2:0) with three components;
        /// tables holds one or two 64-byte tables (with one, chroma uses it too).
        /// </summary>
        public static byte[] Make(int type, int width, int height, byte[] tables, int restartInterval)
        {
            MemoryStream headers = new MemoryStream();
            headers.Write(new byte[] { 0xFF, 0xD8 }, 0, 2);
            WriteQuantisationTable(headers, 0, tables, 0);
            WriteQuantisationTable(headers, 1, tables, tables.Length >= 128 ? 64 : 0);

            // SOF0: 8-bit precision, size, then each component's id, sampling factors and table.
            headers.Write(new byte[]
            {
                0xFF, 0xC0, 0, 17, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 3,
                0, (byte)(type == 0 ? 0x21 : 0x22), 0,
                1, 0x11, 1,
                2, 0x11, 1
            }, 0, 19);

            if (restartInterval > 0)
                headers.Write(new byte[] { 0xFF, 0xDD, 0, 4, (byte)(restartInterval >> 8), (byte)restartInterval }, 0, 6);

            WriteHuffmanTable(headers, 0x00, LumaDcCounts, DcSymbols);
            WriteHuffmanTable(headers, 0x10, LumaAcCounts, LumaAcSymbols);
            WriteHuffmanTable(headers, 0x01, ChromaDcCounts, DcSymbols);
            WriteHuffmanTable(headers, 0x11, ChromaAcCounts, ChromaAcSymbols);

            // SOS: three components with their DC/AC tables, whole spectrum, no approximation.
            headers.Write(new byte[] { 0xFF, 0xDA, 0, 12, 3, 0, 0x00, 1, 0x11, 2, 0x11, 0, 63, 0 }, 0, 14);
            return headers.ToArray();
        } // End-of Make().

        private static void WriteQuantisationTable(MemoryStream headers, int id, byte[] tables, int offset)
        {
            headers.Write(new byte[] { 0xFF, 0xDB, 0, 67, (byte)id }, 0, 5);
            headers.Write(tables, offset, 64);
        } // End-of WriteQuantisationTable().

        private static void WriteHuffmanTable(MemoryStream headers, byte classAndId, byte[] counts, byte[] symbols)
        {
            int length = 3 + counts.Length + symbols.Length;
            headers.Write(new byte[] { 0xFF, 0xC4, (byte)(length >> 8), (byte)length, classAndId }, 0, 5);
            headers.Write(counts, 0, counts.Length);
            headers.Write(symbols, 0, symbols.Length);
        } // End-of WriteHuffmanTable().
    } // End-of JpegHeaders class.

} // End-of VelmeRio namespace.
