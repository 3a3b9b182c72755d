// Stand-in for UnityEngine (Unity engine): Texture, Texture2D (pixels kept; real PNG encode/decode), RenderTexture.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        internal Color[] pix = new Color[0];
        internal int w, h;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int width { get { return w; } }
        public int height { get { return h; } }
        internal void Size(int width, int height) { w = width; h = height; pix = new Color[w * h]; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { Size(width, height); }
    }

    public class Texture2D : Texture
    {
        readonly TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipmap argument is ignored, and no mip levels are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipmap) { Size(width, height); this.format = format; }

        /// <summary>
        /// Coordinates outside the texture are dropped here. Unity instead clamps or repeats them
        /// according to the texture's wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) pix[y * w + x] = c; }
        /// <summary>
        /// This always clamps. Unity follows the wrap mode, which defaults to repeat.
        /// </summary>
        public Color GetPixel(int x, int y) { return pix[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)]; }
        /// <summary>
        /// Both overloads do nothing here, because readers use the stored pixels directly. Unity
        /// needs Apply to upload changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Resize(int width, int height) { Size(width, height); return true; }

        // Copies a block of the active render texture (blank black when none is active) to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture, Unity reads from the screen rather than giving black.
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    SetPixel(destX + x, destY + y, rt != null && sx < rt.w && sy < rt.h ? rt.pix[sy * rt.w + sx] : Color.black);
                }
        }

        // PNG, 8 bits per channel, RGBA (RGB for RGB24); rows top first, Unity's row 0 is the bottom.
        public byte[] EncodeToPNG()
        {
            bool rgb = format == TextureFormat.RGB24;
            int n = rgb ? 3 : 4;
            byte[] raw = new byte[h * (w * n + 1)];
            for (int y = 0, o = 0; y < h; y++)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color c = pix[(h - 1 - y) * w + x];
                    raw[o++] = B(c.r); raw[o++] = B(c.g); raw[o++] = B(c.b);
                    if (!rgb) raw[o++] = B(c.a);
                }
            }
            MemoryStream z = new MemoryStream();
            using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            byte[] ihdr = new byte[13];
            Be(ihdr, 0, w); Be(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = (byte)(rgb ? 2 : 6);
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        // Reads an 8-bit, non-interlaced PNG (grey, RGB, palette, grey+alpha, RGBA) into this texture, resizing it.
        public bool LoadImage(byte[] data)
        {
            // Only PNG is read here, so JPEG data, which Unity's LoadImage also accepts, gives
            // false.
            if (data.Length < 8 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int iw = 0, ih = 0, type = 0;
            byte[] pal = new byte[0], trns = new byte[0];
            MemoryStream idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int len = Get(data, p);
                string t = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                byte[] body = new byte[len];
                Array.Copy(data, p + 8, body, 0, len);
                if (t == "IHDR") { iw = Get(body, 0); ih = Get(body, 4); type = body[9]; if (body[8] != 8 || body[12] != 0) return false; }
                else if (t == "PLTE") pal = body;
                else if (t == "tRNS") trns = body;
                else if (t == "IDAT") idat.Write(body, 0, len);
                else if (t == "IEND") break;
                p += len + 12;
            }
            int n = type == 0 || type == 3 ? 1 : type == 2 ? 3 : type == 4 ? 2 : 4, stride = iw * n;
            MemoryStream raw = new MemoryStream();
            idat.Position = 0;
            using (ZLibStream zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
            byte[] r = raw.ToArray(), prev = new byte[stride], cur = new byte[stride];
            Size(iw, ih);
            for (int y = 0; y < ih; y++)
            {
                int f = r[y * (stride + 1)];
                Array.Copy(r, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= n ? cur[i - n] : 0, b = prev[i], c = i >= n ? prev[i - n] : 0;
                    int pr = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? Paeth(a, b, c) : 0;
                    cur[i] = (byte)(cur[i] + pr);
                }
                for (int x = 0; x < iw; x++)
                {
                    int o = x * n;
                    int[] c = type == 3 ? new[] { pal[cur[o] * 3], pal[cur[o] * 3 + 1], pal[cur[o] * 3 + 2], cur[o] < trns.Length ? trns[cur[o]] : 255 }
                        : n <= 2 ? new[] { cur[o], cur[o], cur[o], n == 2 ? cur[o + 1] : 255 }
                        : new[] { cur[o], cur[o + 1], cur[o + 2], n == 4 ? cur[o + 3] : 255 };
                    pix[(ih - 1 - y) * iw + x] = new Color(c[0] / 255f, c[1] / 255f, c[2] / 255f, c[3] / 255f);
                }
                byte[] tmp = prev; prev = cur; cur = tmp;
            }
            return true;
        }

        static byte B(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255f); }
        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
        static int Get(byte[] b, int o) { return b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]; }
        static void Be(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] body)
        {
            byte[] b = new byte[body.Length + 12];
            Be(b, 0, body.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            body.CopyTo(b, 8);
            Be(b, b.Length - 4, (int)Crc(b, 4, body.Length + 4));
            s.Write(b, 0, b.Length);
        }

        static uint[] crcTable;
        static uint Crc(byte[] b, int o, int len)
        {
            if (crcTable == null)
            {
                crcTable = new uint[256];
                for (uint i = 0; i < 256; i++) { uint c = i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; crcTable[i] = c; }
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = o; i < o + len; i++) crc = crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
