// Stand-in for Unity's textures and sprites (UnityEngine.Texture, Texture2D, RenderTexture, Sprite): they hold
// their size, pixels and bytes; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        byte[] m_EncodedData;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_Pixels = new Color[Math.Max(0, width * height)];
        }

        public Texture2D(int width, int height, Experimental.Rendering.GraphicsFormat format, int mipCount, Experimental.Rendering.TextureCreationFlags flags)
            : this(width, height, GraphicsFormatUtility.ToTextureFormat(format), mipCount > 1) { }

        public TextureFormat format { get; private set; }
        internal Texture2D Copy()
        {
            var copy = new Texture2D(width, height, format, false) { wrapMode = wrapMode, filterMode = filterMode, anisoLevel = anisoLevel };
            copy.m_Pixels = (Color[])m_Pixels.Clone();
            copy.m_EncodedData = (byte[])m_EncodedData?.Clone();
            return copy;
        }
        /// <summary>
        /// Each read makes a new 4x4 texture. Unity returns one shared built-in texture.
        /// </summary>
        public static Texture2D whiteTexture => Filled(Color.white);
        public static Texture2D blackTexture => Filled(Color.black);
        static Texture2D Filled(Color c)
        {
            var t = new Texture2D(4, 4);
            t.SetPixels(Array.ConvertAll(t.m_Pixels, _ => c));
            return t;
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped, whatever wrapMode says. In Unity, a Repeat
        /// texture wraps them instead.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels.Length == 0 ? Color.clear : m_Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        /// <summary>
        /// A short or long array is copied only as far as both lengths allow. Unity throws when the
        /// array is smaller than width times height.
        /// </summary>
        public void SetPixels(Color[] colors) { Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length)); }
        public void SetPixels32(Color32[] colors) => SetPixels(Array.ConvertAll(colors, c => (Color)c));
        public void Apply() { }
        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color[width * height];
            return true;
        }
        /// <summary>
        /// Leaves the pixels unchanged. In Unity, ReadPixels copies them from the active render
        /// target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }

        /// <summary>Keeps the encoded image and reads its size from a PNG or JPEG header; the pixels are not decoded.</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            if (!ImageHeader.TryReadSize(data, out int w, out int h)) return false;
            // After a load, the pixels are all zero colors and format keeps its old value. In
            // Unity, the image is decoded into the pixels.
            Reinitialize(w, h);
            m_EncodedData = (byte[])data.Clone();
            return true;
        }
        /// <summary>
        /// Pixels set through SetPixels never reach the output. Without PNG data from LoadImage,
        /// the result is a blank transparent PNG of the texture's size, where Unity encodes the
        /// actual pixels.
        /// </summary>
        public byte[] EncodeToPNG() => m_EncodedData != null && ImageHeader.IsPng(m_EncodedData) ? (byte[])m_EncodedData.Clone() : ImageHeader.BlankPng(width, height);
    }

    /// <summary>Reads image sizes from PNG and JPEG headers and writes a blank PNG of a size.</summary>
    static class ImageHeader
    {
        public static bool IsPng(byte[] d) => d.Length > 24 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47;
        public static bool IsJpeg(byte[] d) => d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8;

        public static bool TryReadSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (IsPng(d))
            {
                width = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                height = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return width > 0 && height > 0;
            }
            if (IsJpeg(d))
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte marker = d[i + 1];
                    int length = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = (d[i + 5] << 8) | d[i + 6];
                        width = (d[i + 7] << 8) | d[i + 8];
                        return width > 0 && height > 0;
                    }
                    i += 2 + length;
                }
            }
            return false;
        }

        public static byte[] BlankPng(int width, int height)
        {
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            var raw = new System.IO.MemoryStream();
            for (int y = 0; y < height; y++)
            {
                raw.WriteByte(0);
                raw.Write(new byte[width * 4], 0, width * 4);
            }
            var compressed = new System.IO.MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Fastest, true))
                raw.WriteTo(z);
            var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13];
            WriteInt(ihdr, 0, width); WriteInt(ihdr, 4, height);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", compressed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void WriteInt(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static void Chunk(System.IO.Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteInt(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            var crcInput = new byte[4 + data.Length];
            Array.Copy(head, 4, crcInput, 0, 4);
            Array.Copy(data, 0, crcInput, 4, data.Length);
            var crc = new byte[4];
            WriteInt(crc, 0, (int)Crc32(crcInput));
            s.Write(crc, 0, 4);
        }
        static uint Crc32(byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            return c ^ 0xFFFFFFFFu;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// Always centered on zero, whatever the pivot. In Unity, a sprite's bounds are offset by
        /// its pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }
}
