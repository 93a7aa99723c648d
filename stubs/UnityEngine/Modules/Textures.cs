// Stand-in for UnityEngine (Unity engine): textures, sprites and ImageConversion. Texture2D keeps a real pixel array
// (Unity's order: row 0 at the bottom); LoadImage decodes PNG files and EncodeToPNG writes them.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Reinitialize(width, height, textureFormat, mipChain);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            // The format and mipmap arguments are ignored here; Unity's Reinitialize changes the
            // texture's format and whether it has a mipmap chain as asked.
            this.width = width; this.height = height; pixels = new Color[width * height];
            return true;
        }

        int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return Math.Clamp(v, 0, size - 1);
            v %= size; return v < 0 ? v + size : v;
        }
        public Color GetPixel(int x, int y) => pixels.Length == 0 ? default : pixels[Wrap(y, height) * width + Wrap(x, width)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels: array size does not match the texture");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public Color32[] GetPixels32() => Array.ConvertAll(pixels, c => (Color32)c);
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: array size does not match the texture");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }
        /// <summary>
        /// Does nothing in this stub, since SetPixel and SetPixels already write the array that
        /// GetPixel reads; in Unity, Apply uploads those changes to the GPU and can regenerate
        /// mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument is ignored and nothing is allocated, so Release has nothing to free;
        /// in Unity, depth sets the depth buffer's bits and Release frees the texture's GPU memory.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// Pivot and pixelsPerUnit are dropped, so this Sprite keeps only its texture and rect;
        /// Unity's Sprite.Create stores both and uses them for the sprite's placement and size in
        /// the world.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture, rect = rect };
    }

    public static class ScreenCapture
    {
        // Nothing is rendered: the screen is black.
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Math.Max(1, Screen.width), Math.Max(1, Screen.height), TextureFormat.RGBA32, false);
            var px = new Color[t.width * t.height];
            Array.Fill(px, Color.black);
            t.SetPixels(px);
            return t;
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Decodes a PNG (any colour type, bit depths 1-16, not interlaced) into the texture, resizing it.
        // Other formats are not decoded here: the call fails and the texture is left as it was.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored and the texture stays readable; in Unity, passing true
            // discards the CPU copy of the pixels after the upload.
            try { return DecodePng(tex, data); }
            catch (Exception e) when (e is IndexOutOfRangeException || e is InvalidDataException || e is ArgumentException) { return false; }
        }

        static bool DecodePng(Texture2D tex, byte[] d)
        {
            if (d == null || d.Length < 8 || !d.AsSpan(0, 8).SequenceEqual(sig)) return false;
            int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
            byte[] plte = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= d.Length;)
            {
                int len = BE(d, p); string kind = System.Text.Encoding.ASCII.GetString(d, p + 4, 4); int s = p + 8;
                if (kind == "IHDR") { w = BE(d, s); h = BE(d, s + 4); depth = d[s + 8]; type = d[s + 9]; interlace = d[s + 12]; }
                else if (kind == "PLTE") plte = d.AsSpan(s, len).ToArray();
                else if (kind == "tRNS") trns = d.AsSpan(s, len).ToArray();
                else if (kind == "IDAT") idat.Write(d, s, len);
                else if (kind == "IEND") break;
                p = s + len + 4;
            }
            int ch = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || ch == 0 || interlace != 0 || (type == 3 && plte == null)) return false;
            int bpp = Math.Max(1, ch * depth / 8), stride = (w * ch * depth + 7) / 8;
            byte[] all;
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) using (var m = new MemoryStream()) { z.CopyTo(m); all = m.ToArray(); }
            if (all.Length < h * (stride + 1)) return false;
            var raw = new byte[h * stride];
            Unfilter(all, raw, h, stride, bpp);
            var px = new Color[w * h];
            int max = (1 << depth) - 1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int row = y * stride;
                    int S(int c) // sample c of pixel x on this row
                    {
                        int i = x * ch + c;
                        if (depth == 8) return raw[row + i];
                        if (depth == 16) return (raw[row + 2 * i] << 8) | raw[row + 2 * i + 1];
                        int bit = i * depth; return (raw[row + bit / 8] >> (8 - depth - bit % 8)) & max;
                    }
                    Color c;
                    if (type == 3)
                    {
                        int k = S(0);
                        c = new Color(plte[3 * k] / 255f, plte[3 * k + 1] / 255f, plte[3 * k + 2] / 255f, trns != null && k < trns.Length ? trns[k] / 255f : 1f);
                    }
                    else
                    {
                        float g = S(0) / (float)max;
                        c = ch >= 3 ? new Color(g, S(1) / (float)max, S(2) / (float)max, ch == 4 ? S(3) / (float)max : 1f) : new Color(g, g, g, ch == 2 ? S(1) / (float)max : 1f);
                        if (trns != null && (type == 0 ? S(0) == ((trns[0] << 8) | trns[1]) : type == 2 && trns.Length >= 6 && S(0) == ((trns[0] << 8) | trns[1]) && S(1) == ((trns[2] << 8) | trns[3]) && S(2) == ((trns[4] << 8) | trns[5]))) c.a = 0f;
                    }
                    px[(h - 1 - y) * w + x] = c;
                }
            tex.Reinitialize(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels(px);
            return true;
        }

        // Undoes the per-row PNG filters: each row of 'all' starts with its filter byte; 'raw' gets the plain rows.
        static void Unfilter(byte[] all, byte[] raw, int h, int stride, int bpp)
        {
            for (int y = 0; y < h; y++)
            {
                int f = all[y * (stride + 1)], src = y * (stride + 1) + 1, o = y * stride;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? raw[o + i - bpp] : 0, b = y > 0 ? raw[o - stride + i] : 0, c = i >= bpp && y > 0 ? raw[o - stride + i - bpp] : 0;
                    int v = all[src + i];
                    raw[o + i] = (byte)(f switch { 1 => v + a, 2 => v + b, 3 => v + ((a + b) >> 1), 4 => v + Paeth(a, b, c), _ => v });
                }
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static int BE(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];

        // Writes an 8-bit RGBA PNG (rows top to bottom, no filtering).
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color32[] px = tex.GetPixels32();
            var rows = new byte[h * (w * 4 + 1)];
            for (int y = 0; y < h; y++)
            {
                int o = y * (w * 4 + 1) + 1;
                for (int x = 0; x < w; x++) { Color32 c = px[(h - 1 - y) * w + x]; rows[o++] = c.r; rows[o++] = c.g; rows[o++] = c.b; rows[o++] = c.a; }
            }
            var comp = new MemoryStream();
            using (var z = new ZLibStream(comp, CompressionLevel.Optimal, true)) z.Write(rows, 0, rows.Length);
            var ms = new MemoryStream();
            ms.Write(sig, 0, 8);
            var ihdr = new byte[13];
            PutBE(ihdr, 0, w); PutBE(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(ms, "IHDR", ihdr); Chunk(ms, "IDAT", comp.ToArray()); Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        static void PutBE(byte[] b, int p, int v) { b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v; }

        static void Chunk(Stream s, string kind, byte[] data)
        {
            var head = new byte[8]; PutBE(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)kind[i];
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            var crcIn = new byte[4 + data.Length]; Array.Copy(head, 4, crcIn, 0, 4); Array.Copy(data, 0, crcIn, 4, data.Length);
            var crc = new byte[4]; PutBE(crc, 0, (int)Crc32.Compute(crcIn)); s.Write(crc, 0, 4);
        }
    }

    // CRC-32 (IEEE), used by PNG and Animator.StringToHash.
    static class Crc32
    {
        static readonly uint[] table = Make();
        static uint[] Make()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }
        public static uint Compute(byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in data) c = table[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }
}
