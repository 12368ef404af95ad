// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture, Graphics.Blit and their enums: textures carry
// their size and RGBA pixels (rows bottom-up, as Unity's); nothing reaches a GPU.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public partial class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;
        internal Color32[] m_Pixels;

        public virtual int width => m_Width;
        public virtual int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        /// <summary>The pixels (bottom row first); a texture with nothing in it reads as opaque black.</summary>
        internal Color32[] ReadAll()
        {
            int count = Math.Max(0, width) * Math.Max(0, height);
            if (m_Pixels != null && m_Pixels.Length == count) return m_Pixels;
            var blank = new Color32[count];
            for (int i = 0; i < count; i++) blank[i] = new Color32(0, 0, 0, 255);
            return blank;
        }

        internal static int BytesPerPixel(TextureFormat format) => format switch
        {
            TextureFormat.Alpha8 => 1,
            TextureFormat.RGB24 => 3,
            _ => 4,
        };

        internal static Color32 FromBytes(ReadOnlySpan<byte> b, TextureFormat format) => format switch
        {
            TextureFormat.Alpha8 => new Color32(255, 255, 255, b[0]),
            TextureFormat.RGB24 => new Color32(b[0], b[1], b[2], 255),
            TextureFormat.ARGB32 => new Color32(b[1], b[2], b[3], b[0]),
            TextureFormat.BGRA32 => new Color32(b[2], b[1], b[0], b[3]),
            _ => new Color32(b[0], b[1], b[2], b[3]),
        };

        internal static void ToBytes(Color32 c, Span<byte> b, TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: b[0] = c.a; break;
                case TextureFormat.RGB24: b[0] = c.r; b[1] = c.g; b[2] = c.b; break;
                case TextureFormat.ARGB32: b[0] = c.a; b[1] = c.r; b[2] = c.g; b[3] = c.b; break;
                case TextureFormat.BGRA32: b[0] = c.b; b[1] = c.g; b[2] = c.r; b[3] = c.a; break;
                default: b[0] = c.r; b[1] = c.g; b[2] = c.b; b[3] = c.a; break;
            }
        }

        internal static byte[] Encode(Color32[] pixels, TextureFormat format)
        {
            int bpp = BytesPerPixel(format);
            var bytes = new byte[pixels.Length * bpp];
            for (int i = 0; i < pixels.Length; i++) ToBytes(pixels[i], bytes.AsSpan(i * bpp, bpp), format);
            return bytes;
        }
    }

    public partial class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored: no mipmap levels are ever kept, unlike Unity, which allocates them
        /// when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture2D size {width}x{height} is not valid.");
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            m_Pixels = ReadAll();
        }

        internal void SetSize(int width, int height, TextureFormat textureFormat)
        {
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            m_Pixels = null;
            m_Pixels = ReadAll();
        }

        public bool Reinitialize(int width, int height)
        {
            SetSize(width, height, format);
            return true;
        }

        public Color32[] GetPixels32() => (Color32[])ReadAll().Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < m_Width * m_Height)
                throw new ArgumentException($"SetPixels32 needs {m_Width * m_Height} colors for a {m_Width}x{m_Height} texture.");
            m_Pixels = new Color32[m_Width * m_Height];
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public void LoadRawTextureData(byte[] data) => LoadRaw(data);

        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct => LoadRaw(MemoryMarshal.AsBytes(data.AsSpan()));

        private void LoadRaw(ReadOnlySpan<byte> data)
        {
            int bpp = BytesPerPixel(format);
            int count = m_Width * m_Height;
            if (data.Length < count * bpp)
                throw new UnityException($"LoadRawTextureData: not enough data provided ({data.Length} bytes for {m_Width}x{m_Height} {format}).");
            var pixels = new Color32[count];
            for (int i = 0; i < count; i++) pixels[i] = FromBytes(data.Slice(i * bpp, bpp), format);
            m_Pixels = pixels;
        }

        /// <summary>Copies a region of the active render texture (or the screen, which draws nothing: black).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            Color32[] src = from != null ? from.ReadAll() : null;
            int srcW = from != null ? from.width : Screen.width, srcH = from != null ? from.height : Screen.height;
            var pixels = ReadAll();
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= srcW || sy >= srcH || dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height)
                        continue;
                    pixels[dy * m_Width + dx] = src != null ? src[sy * srcW + sx] : new Color32(0, 0, 0, 255);
                }
            }
            m_Pixels = pixels;
        }

        /// <summary>
        /// This does nothing here, because pixel writes land directly in the stored pixels. In
        /// Unity, changes from SetPixels32 or LoadRawTextureData reach the GPU only after Apply.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public partial class RenderTexture : Texture
    {
        static RenderTexture() => Engine.Resetting += () => active = null;

        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; }
        /// <summary>
        /// The depth is only stored, because no depth buffer exists behind this texture.
        /// </summary>
        public int depth { get; }
        public bool enableRandomWrite { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        public bool Create()
        {
            if (m_Width <= 0 || m_Height <= 0) return false;
            if (m_Pixels == null) m_Pixels = ReadAll();
            return true;
        }

        public void Release() => m_Pixels = null;
    }

    public static partial class Graphics
    {
        /// <summary>Stretches the source's pixels over the destination (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            dest.Create();
            var src = source != null ? source.ReadAll() : Array.Empty<Color32>();
            int sw = source != null ? source.width : 0, sh = source != null ? source.height : 0;
            // The source's filterMode is not consulted, so sampling is always nearest pixel.
            // Unity's blit, by contrast, samples with the source texture's filtering.
            var dst = new Color32[dest.width * dest.height];
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dst[y * dest.width + x] = sw > 0 && sh > 0
                        ? src[(y * sh / dest.height) * sw + (x * sw / dest.width)]
                        : new Color32(0, 0, 0, 255);
                }
            }
            dest.m_Pixels = dst;
        }
    }
}
