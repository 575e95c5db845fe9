// Stand-in for Unity's textures: Texture2D stores its pixels (row 0 at the bottom, as Unity), LoadImage decodes real
// PNG files; RenderTexture holds the pixels Camera.Render draws; Sprite is a texture region.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// The format argument is ignored, as is mipChain further down: every texture holds Color32
    /// pixels and has no mip levels, whereas Unity creates the texture in the requested format with
    /// a mip chain when asked.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public partial class Texture : Object
    {
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        internal Color32[] m_pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            m_width = width; m_height = height;
            m_pixels = new Color32[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            // A coordinate outside the texture is dropped here, whereas Unity clamps or repeats it
            // according to the texture's wrap mode.
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = color;
        }
        /// <summary>
        /// SetPixels and SetPixels32 copy an array of the wrong size up to the shorter length here,
        /// whereas Unity rejects an array whose size does not match the texture.
        /// </summary>
        public void SetPixels(Color[] colors) { for (int i = 0; i < m_pixels.Length && i < colors.Length; i++) m_pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        // Pixels live in memory only, nothing to upload.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Only PNG data loads, and JPEG data returns false here, whereas Unity's LoadImage also
        /// decodes JPEG.
        /// </summary>
        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data, false);

        internal void HostSetImage(int w, int h, Color32[] pixels) { m_width = w; m_height = h; m_pixels = pixels; }
    }

    public partial class RenderTexture : Texture
    {
        internal Color32[] m_pixels;
        /// <summary>
        /// The depth and format arguments are ignored here, whereas Unity keeps them as the
        /// depth-buffer bits and colour format of the texture it creates.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { m_width = width; m_height = height; }
        public bool Create() { if (m_pixels == null || m_pixels.Length != m_width * m_height) m_pixels = new Color32[m_width * m_height]; return true; }
        public void Release() { m_pixels = null; }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        // Nine-slice borders in pixels (left, bottom, right, top); zero for sprites made by Sprite.Create.
        public Vector4 border { get; private set; }
        /// <summary>
        /// The pivot argument is dropped, whereas Unity's sprite keeps it as its pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public static partial class ImageConversion
    {
        // Decodes a PNG (8-bit grey/RGB/palette/grey+alpha/RGBA, not interlaced) into the texture; false if it can't.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored, so the pixels stay readable, whereas Unity with true
            // frees the CPU-side copy after the upload.
            try
            {
                var px = DecodePng(data, out int w, out int h);
                if (px == null) return false;
                tex.HostSetImage(w, h, px);
                return true;
            }
            catch (Exception) { return false; }
        }

        static Color32[] DecodePng(byte[] d, out int w, out int h)
        {
            w = h = 0;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d == null || d.Length < 8) return null;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return null;
            int depth = 0, type = 0, interlace = 0; byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= d.Length)
            {
                int len = (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];
                string kind = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                int s = p + 8;
                if (kind == "IHDR")
                {
                    w = (d[s] << 24) | (d[s + 1] << 16) | (d[s + 2] << 8) | d[s + 3];
                    h = (d[s + 4] << 24) | (d[s + 5] << 16) | (d[s + 6] << 8) | d[s + 7];
                    depth = d[s + 8]; type = d[s + 9]; interlace = d[s + 12];
                }
                else if (kind == "PLTE") { palette = new byte[len]; Array.Copy(d, s, palette, 0, len); }
                else if (kind == "tRNS") { trns = new byte[len]; Array.Copy(d, s, trns, 0, len); }
                else if (kind == "IDAT") idat.Write(d, s, len);
                else if (kind == "IEND") break;
                p = s + len + 4;
            }
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return null;
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || (type == 3 && palette == null)) return null;
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            var r = raw.ToArray();
            int stride = w * channels;
            if (r.Length < (stride + 1) * h) return null;
            var prev = new byte[stride]; var cur = new byte[stride];
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = r[y * (stride + 1)];
                Array.Copy(r, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int add = f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                    cur[i] = (byte)(cur[i] + add);
                }
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    px[row + x] = type switch
                    {
                        0 => new Color32(cur[o], cur[o], cur[o], 255),
                        2 => new Color32(cur[o], cur[o + 1], cur[o + 2], 255),
                        3 => new Color32(palette[cur[o] * 3], palette[cur[o] * 3 + 1], palette[cur[o] * 3 + 2], trns != null && cur[o] < trns.Length ? trns[cur[o]] : (byte)255),
                        4 => new Color32(cur[o], cur[o], cur[o], cur[o + 1]),
                        _ => new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]),
                    };
                }
                (prev, cur) = (cur, prev);
            }
            return px;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
