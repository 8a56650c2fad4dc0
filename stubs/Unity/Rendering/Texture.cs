// Stand-in for Unity's textures: Texture2D keeps real RGBA pixels (set, read back, encoded to PNG
// by ImageConversion); RenderTexture keeps its settings; ScreenCapture returns a blank image the
// size of the screen, since nothing is drawn; Graphics.Blit copies nothing.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;
        Color32[][] _levels;
        static Texture2D _white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain ? -1 : 1, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }

        /// <summary>mipCount -1 is a full chain down to 1x1.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive: " + width + "x" + height);
            this.width = width;
            this.height = height;
            int full = 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2));
            mipmapCount = mipCount < 0 ? full : Math.Max(1, Math.Min(mipCount, full));
            name = "";
            // Pixels are stored as Color32 whatever textureFormat says, so an RGB24 or Alpha8
            // texture keeps and returns all four channels as set, unlike Unity, which stores only
            // the format's own channels.
            _pixels = new Color32[width * height];
            _levels = new Color32[mipmapCount][];
            _levels[0] = _pixels;
        }

        public int mipmapCount { get; }
        public bool isReadable { get; private set; } = true;

        /// <summary>A shared 4x4 opaque white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = new Color32(255, 255, 255, 255);
                }
                return _white;
            }
        }

        void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
        }

        /// <summary>The pixels of a mip level (each level half the size of the one above, at least 1).</summary>
        Color32[] Level(int miplevel, int length)
        {
            CheckReadable();
            if (miplevel < 0 || miplevel >= mipmapCount)
                throw new ArgumentException("mip level " + miplevel + " of a texture with " + mipmapCount);
            int w = Math.Max(1, width >> miplevel), h = Math.Max(1, height >> miplevel);
            if (length != w * h)
                throw new ArgumentException("pixel array of " + length + " does not match mip level " + miplevel + "'s " + w + "x" + h);
            return _levels[miplevel] ??= new Color32[w * h];
        }

        /// <summary>Rows bottom to top, as Unity stores them.</summary>
        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            Array.Copy(colors, Level(miplevel, colors.Length), colors.Length);
        }

        public void SetPixels(Color[] colors)
        {
            Color32[] level = Level(0, colors.Length);
            for (int i = 0; i < colors.Length; i++) level[i] = colors[i];
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])_pixels.Clone();
        }

        /// <summary>Nothing to upload; makeNoLongerReadable drops the readable copy as Unity does.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // updateMipmaps is ignored: each level above 0 keeps only what SetPixels32 wrote
            // there, or zeros if nothing was written, whereas Unity's Apply with updateMipmaps
            // true recomputes those levels from level 0.
            CheckReadable();
            if (makeNoLongerReadable) isReadable = false;
        }

        internal Color32[] Pixels => _pixels;
    }

    public static class ImageConversion
    {
        /// <summary>The texture's own pixels as an 8-bit RGBA PNG (top row first).</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (!tex.isReadable) throw new ArgumentException("Texture '" + tex.name + "' is not readable");
            int w = tex.width, h = tex.height;
            Color32[] px = tex.Pixels;
            // Every texture is written as 8-bit RGBA whatever its format, giving 1 filter byte
            // plus 4 bytes per pixel for each row (a 4x4 texture needs 4 * 17 = 68 bytes); Unity
            // writes an RGB24 texture without an alpha channel.
            var raw = new byte[h * (1 + w * 4)];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0; // no filter
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    raw[o++] = c.a;
                }
            }
            byte[] packed;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                packed = ms.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var header = new byte[13];
                WriteBE(header, 0, (uint)w);
                WriteBE(header, 4, (uint)h);
                header[8] = 8;  // bit depth
                header[9] = 6;  // colour type: RGBA
                Chunk(png, "IHDR", header);
                Chunk(png, "IDAT", packed);
                Chunk(png, "IEND", Array.Empty<byte>());
                return png.ToArray();
            }
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBE(len, 0, (uint)data.Length);
            s.Write(len, 0, 4);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            var crc = new byte[4];
            WriteBE(crc, 0, Crc32(body));
            s.Write(crc, 0, 4);
        }

        static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static uint[] _crcTable;

        static uint Crc32(byte[] data)
        {
            if (_crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                _crcTable = table;
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < data.Length; i++) crc = _crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }

    public class RenderTexture : Texture
    {
        bool _created;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default) { }

        /// <summary>
        /// depth and format are dropped here, while Unity keeps both on the RenderTexture and
        /// reports them back.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            name = "";
        }

        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }

        public bool Create()
        {
            _created = true;
            return true;
        }

        public void Release() => _created = false;
    }

    public static class Graphics
    {
        /// <summary>A copy on the graphics device; there is none, so the target is left as it is.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public static class ScreenCapture
    {
        static Texture2D Blank()
        {
            var shot = new Texture2D(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height), TextureFormat.RGBA32, false);
            Color32[] px = shot.Pixels;
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 255);
            return shot;
        }

        /// <summary>Nothing is drawn, so the screen is a black image of its size.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => Blank();

        public static void CaptureScreenshot(string filename)
        {
            Texture2D shot = Blank();
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(filename, shot.EncodeToPNG());
        }
    }
}
