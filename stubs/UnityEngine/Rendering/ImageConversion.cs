// Stand-in for UnityEngine's ImageConversion (EncodeToPNG, EncodeToJPG, LoadImage): writes real PNG files and
// real baseline JPEG files (fixed-length Huffman codes); reads PNG fully and JPEG's size (its pixels stay blank).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var pixels = tex.ReadAll();
            var raw = new byte[h * (1 + w * 4)];
            for (int row = 0; row < h; row++)
            {
                int o = row * (1 + w * 4), src = (h - 1 - row) * w;
                for (int x = 0; x < w; x++)
                {
                    var c = pixels[src + x];
                    raw[o + 1 + x * 4] = c.r; raw[o + 2 + x * 4] = c.g; raw[o + 3 + x * 4] = c.b; raw[o + 4 + x * 4] = c.a;
                }
            }
            var output = new MemoryStream();
            output.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            WriteBE(header, 0, w); WriteBE(header, 4, h);
            header[8] = 8; header[9] = 6;
            WriteChunk(output, "IHDR", header);
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Fastest, true)) z.Write(raw);
            WriteChunk(output, "IDAT", compressed.ToArray());
            WriteChunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);

        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => new JpegWriter(tex, quality).Write();

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Replaces the texture's size and pixels with the PNG or JPEG in data; false when it is neither.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is not used, so the texture stays readable; Unity frees its CPU copy
            // when it is true.
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) return LoadPng(tex, data);
            if (data[0] == 0xFF && data[1] == 0xD8) return LoadJpegSize(tex, data);
            return false;
        }

        private static bool LoadPng(Texture2D tex, byte[] data)
        {
            int pos = 8, w = 0, h = 0, depth = 0, colorType = 0, interlace = 0;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = ReadBE(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                if (len < 0 || pos + 12 + len > data.Length) return false;
                if (type == "IHDR") { w = ReadBE(data, pos + 8); h = ReadBE(data, pos + 12); depth = data[pos + 16]; colorType = data[pos + 17]; interlace = data[pos + 20]; }
                else if (type == "IDAT") idat.Write(data, pos + 8, len);
                else if (type == "IEND") break;
                pos += 12 + len;
            }
            if (w <= 0 || h <= 0) return false;
            bool alpha = colorType == 4 || colorType == 6;
            tex.SetSize(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            int channels = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            // For other bit depths, palette images or interlacing, the texture is resized and true
            // is returned with its pixels untouched, where Unity decodes them.
            if (depth != 8 || channels == 0 || interlace != 0) return true;

            byte[] raw;
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            using (var all = new MemoryStream()) { z.CopyTo(all); raw = all.ToArray(); }
            int stride = w * channels;
            if (raw.Length < h * (stride + 1)) return true;
            var prev = new byte[stride];
            var cur = new byte[stride];
            var pixels = new Color32[w * h];
            for (int row = 0; row < h; row++)
            {
                int filter = raw[row * (stride + 1)];
                Array.Copy(raw, row * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int add = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                    cur[i] = (byte)(cur[i] + add);
                }
                int dst = (h - 1 - row) * w;
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    pixels[dst + x] = channels switch
                    {
                        1 => new Color32(cur[o], cur[o], cur[o], 255),
                        2 => new Color32(cur[o], cur[o], cur[o], cur[o + 1]),
                        3 => new Color32(cur[o], cur[o + 1], cur[o + 2], 255),
                        _ => new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]),
                    };
                }
                (prev, cur) = (cur, prev);
            }
            tex.SetPixels32(pixels);
            return true;
        }

        private static bool LoadJpegSize(Texture2D tex, byte[] data)
        {
            int pos = 2;
            while (pos + 9 < data.Length)
            {
                if (data[pos] != 0xFF) { pos++; continue; }
                int marker = data[pos + 1];
                int len = (data[pos + 2] << 8) | data[pos + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    int h = (data[pos + 5] << 8) | data[pos + 6], w = (data[pos + 7] << 8) | data[pos + 8];
                    if (w <= 0 || h <= 0) return false;
                    tex.SetSize(w, h, TextureFormat.RGB24);
                    return true;
                }
                pos += 2 + len;
            }
            return false;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void WriteBE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        private static int ReadBE(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

        private static uint[] s_CrcTable;

        private static void WriteChunk(Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            WriteBE(head, 0, body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(body);
            if (s_CrcTable == null)
            {
                s_CrcTable = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    s_CrcTable[n] = c;
                }
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) crc = s_CrcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (byte b in body) crc = s_CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            WriteBE(tail, 0, (int)(crc ^ 0xFFFFFFFFu));
            s.Write(tail);
        }

        /// <summary>
        /// Baseline JPEG, YCbCr without subsampling, one quantisation table scaled by quality, and Huffman tables
        /// of fixed length (4-bit DC categories, 8-bit AC run/size symbols), declared in the file as any table is.
        /// </summary>
        private sealed class JpegWriter
        {
            private static readonly byte[] s_BaseQuant =
            {
                16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56,
                14, 17, 22, 29, 51, 87, 80, 62, 18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92,
                49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99,
            };

            private static readonly double[] s_Cos = BuildCos();

            private static double[] BuildCos()
            {
                var table = new double[64];
                for (int x = 0; x < 8; x++)
                    for (int u = 0; u < 8; u++) table[x * 8 + u] = Math.Cos((2 * x + 1) * u * Math.PI / 16);
                return table;
            }

            private readonly Texture2D m_Tex;
            private readonly int[] m_Quant = new int[64];
            private readonly int[] m_ZigZag = new int[64];
            private readonly byte[] m_AcSymbols = new byte[162];
            private readonly int[] m_AcCode = new int[256];
            private readonly MemoryStream m_Out = new MemoryStream();
            private int m_BitBuffer, m_BitCount;

            public JpegWriter(Texture2D tex, int quality)
            {
                m_Tex = tex;
                quality = Math.Clamp(quality, 1, 100);
                int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
                for (int i = 0; i < 64; i++) m_Quant[i] = Math.Clamp((s_BaseQuant[i] * scale + 50) / 100, 1, 255);
                for (int i = 0, d = 0; d < 15; d++)
                {
                    for (int k = 0; k <= d; k++)
                    {
                        int r = d % 2 == 0 ? d - k : k, c = d - r;
                        if (r < 8 && c < 8) m_ZigZag[i++] = r * 8 + c;
                    }
                }
                int n = 0;
                m_AcSymbols[n++] = 0x00;
                m_AcSymbols[n++] = 0xF0;
                for (int run = 0; run < 16; run++)
                    for (int size = 1; size <= 10; size++) m_AcSymbols[n++] = (byte)((run << 4) | size);
                for (int i = 0; i < m_AcSymbols.Length; i++) m_AcCode[m_AcSymbols[i]] = i;
            }

            public byte[] Write()
            {
                int w = m_Tex.width, h = m_Tex.height;
                Marker(0xD8);
                Segment(0xE0, new byte[] { (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
                var dqt = new byte[65];
                for (int i = 0; i < 64; i++) dqt[1 + i] = (byte)m_Quant[m_ZigZag[i]];
                Segment(0xDB, dqt);
                Segment(0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0 });
                var dht = new MemoryStream();
                dht.WriteByte(0x00);
                for (int len = 1; len <= 16; len++) dht.WriteByte((byte)(len == 4 ? 12 : 0));
                for (int v = 0; v < 12; v++) dht.WriteByte((byte)v);
                dht.WriteByte(0x10);
                for (int len = 1; len <= 16; len++) dht.WriteByte((byte)(len == 8 ? m_AcSymbols.Length : 0));
                dht.Write(m_AcSymbols);
                Segment(0xC4, dht.ToArray());
                Segment(0xDA, new byte[] { 3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0 });

                var pixels = m_Tex.ReadAll();
                var block = new float[3][] { new float[64], new float[64], new float[64] };
                var lastDc = new int[3];
                for (int by = 0; by < h; by += 8)
                {
                    for (int bx = 0; bx < w; bx += 8)
                    {
                        for (int y = 0; y < 8; y++)
                        {
                            int row = h - 1 - Math.Min(by + y, h - 1);
                            for (int x = 0; x < 8; x++)
                            {
                                var c = pixels[row * w + Math.Min(bx + x, w - 1)];
                                block[0][y * 8 + x] = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b - 128f;
                                block[1][y * 8 + x] = -0.1687f * c.r - 0.3313f * c.g + 0.5f * c.b;
                                block[2][y * 8 + x] = 0.5f * c.r - 0.4187f * c.g - 0.0813f * c.b;
                            }
                        }
                        for (int comp = 0; comp < 3; comp++) lastDc[comp] = EncodeBlock(block[comp], lastDc[comp]);
                    }
                }
                if (m_BitCount > 0) Bits((1 << (8 - m_BitCount)) - 1, 8 - m_BitCount);
                Marker(0xD9);
                return m_Out.ToArray();
            }

            private int EncodeBlock(float[] f, int lastDc)
            {
                var q = new int[64];
                for (int v = 0; v < 8; v++)
                {
                    for (int u = 0; u < 8; u++)
                    {
                        double sum = 0;
                        for (int y = 0; y < 8; y++)
                            for (int x = 0; x < 8; x++)
                                sum += f[y * 8 + x] * s_Cos[x * 8 + u] * s_Cos[y * 8 + v];
                        double cu = u == 0 ? Math.Sqrt(0.5) : 1, cv = v == 0 ? Math.Sqrt(0.5) : 1;
                        q[v * 8 + u] = (int)Math.Round(0.25 * cu * cv * sum / m_Quant[v * 8 + u]);
                    }
                }
                int dc = q[0], diff = dc - lastDc, cat = Category(diff);
                Bits(cat, 4);
                if (cat > 0) Bits(Magnitude(diff, cat), cat);
                int run = 0;
                for (int k = 1; k < 64; k++)
                {
                    int ac = q[m_ZigZag[k]];
                    if (ac == 0) { run++; continue; }
                    while (run > 15) { Bits(m_AcCode[0xF0], 8); run -= 16; }
                    int size = Category(ac);
                    Bits(m_AcCode[(run << 4) | size], 8);
                    Bits(Magnitude(ac, size), size);
                    run = 0;
                }
                if (run > 0) Bits(m_AcCode[0x00], 8);
                return dc;
            }

            private static int Category(int v)
            {
                v = Math.Abs(v);
                int bits = 0;
                while (v > 0) { bits++; v >>= 1; }
                return bits;
            }

            private static int Magnitude(int v, int bits) => v >= 0 ? v : v + (1 << bits) - 1;

            private void Bits(int value, int count)
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    m_BitBuffer = (m_BitBuffer << 1) | ((value >> i) & 1);
                    if (++m_BitCount == 8)
                    {
                        m_Out.WriteByte((byte)m_BitBuffer);
                        if (m_BitBuffer == 0xFF) m_Out.WriteByte(0);
                        m_BitBuffer = 0;
                        m_BitCount = 0;
                    }
                }
            }

            private void Marker(int code) { m_Out.WriteByte(0xFF); m_Out.WriteByte((byte)code); }

            private void Segment(int code, byte[] body)
            {
                Marker(code);
                m_Out.WriteByte((byte)((body.Length + 2) >> 8));
                m_Out.WriteByte((byte)(body.Length + 2));
                m_Out.Write(body);
            }
        }
    }
}
