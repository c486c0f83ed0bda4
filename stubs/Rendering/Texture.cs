// Stand-ins for UnityEngine.Texture, Texture2D and RenderTexture: sizes, settings and pixels are kept (a render
// texture holds what is blitted into it; the screen it would capture is black).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, RG16 = 62, R8 = 63 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        /// <summary>
        /// These memory figures are fixed at 0 here; Unity reports the bytes that textures actually
        /// take.
        /// </summary>
        public static ulong currentTextureMemory => 0;
        public static ulong totalTextureMemory => 0;
        public static ulong desiredTextureMemory => 0;
        public static ulong targetTextureMemory => 0;
        public static ulong nonStreamingTextureMemory => 0;

        // Pixel storage, rows from the bottom as Unity keeps them.
        internal Color[] pixels;
        internal Color[] Pixels => pixels ??= new Color[Math.Max(0, width * height)];
    }

    public sealed partial class Texture2D : Texture
    {
        bool mips;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be greater than 0");
            this.width = width; this.height = height; format = textureFormat; mips = mipChain;
            name = "";
            // A new texture starts out grey (205 in each channel), as in the engine.
            var grey = new Color(205 / 255f, 205 / 255f, 205 / 255f, 205 / 255f);
            pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Stored(grey);
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        public override int mipmapCount => mips ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;

        static Texture2D white, black, gray;
        public static Texture2D whiteTexture => white ??= Plain("UnityWhite", Color.white);
        public static Texture2D blackTexture => black ??= Plain("UnityBlack", new Color(0f, 0f, 0f, 0f));
        public static Texture2D grayTexture => gray ??= Plain("UnityGrey", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        static Texture2D Plain(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
            return t;
        }

        // What a pixel reads back as after being stored in this format.
        Color Stored(Color c)
        {
            switch (format)
            {
                case TextureFormat.RGBAHalf: case TextureFormat.RGBAFloat: return c;
                case TextureFormat.RHalf: case TextureFormat.RFloat: return new Color(c.r, 1f, 1f, 1f);
                case TextureFormat.RGHalf: case TextureFormat.RGFloat: return new Color(c.r, c.g, 1f, 1f);
                case TextureFormat.Alpha8: return new Color(1f, 1f, 1f, Q(c.a));
                case TextureFormat.R8: return new Color(Q(c.r), 0f, 0f, 1f);
                case TextureFormat.RGB24: case TextureFormat.RGB565: return new Color(Q(c.r), Q(c.g), Q(c.b), 1f);
                default: return new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
            }
        }
        static float Q(float v) => (float)Math.Round(Mathf.Clamp01(v) * 255f) / 255f;

        void Readable() { if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }

        int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat) { v %= size; return v < 0 ? v + size : v; }
            return Math.Clamp(v, 0, size - 1);
        }

        public void SetPixel(int x, int y, Color color)
        {
            Readable();
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = Stored(color);
        }

        public Color GetPixel(int x, int y) { Readable(); return pixels[Wrap(y, height) * width + Wrap(x, width)]; }

        public Color GetPixelBilinear(float u, float v)
        {
            Readable();
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(a, b, fy);
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        /// <summary>
        /// The mip level is ignored here, as in the other miplevel overloads of this class: reads
        /// and writes always go to the full-size pixels, whereas Unity addresses the given mip
        /// level.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data provided");
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height) throw new ArgumentException("Texture2D.SetPixels: the block is outside the texture");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) pixels[(y + j) * width + x + i] = Stored(colors[j * blockWidth + i]);
        }

        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Readable();
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) result[j * blockWidth + i] = pixels[(y + j) * width + x + i];
            return result;
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null || colors.Length < width * height) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data provided");
            var c = new Color[width * height];
            for (int i = 0; i < c.Length; i++) c[i] = colors[i];
            SetPixels(c);
        }

        public Color32[] GetPixels32() => GetPixels32(0);
        public Color32[] GetPixels32(int miplevel)
        {
            Readable();
            var result = new Color32[pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded and no mip levels are built here; only makeNoLongerReadable has an
        /// effect, and after it every pixel read or write throws.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { Readable(); if (makeNoLongerReadable) isReadable = false; }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mips);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.width = width; this.height = height; this.format = format; mips = hasMipMap;
            pixels = new Color[width * height];
            return true;
        }

        // Reads a block of the active render texture (the screen when none is active: black) into this texture.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Readable();
            RenderTexture from = RenderTexture.active;
            int sw = from != null ? from.width : Screen.width, sh = from != null ? from.height : Screen.height;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx < 0 || sy < 0 || sx >= sw || sy >= sh || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = Stored(from != null && from.pixels != null ? from.pixels[sy * sw + sx] : Color.black);
                }
        }

        /// <summary>
        /// Whatever the format, bytes are read here as R, G, B, A, with three per pixel for RGB24
        /// and four for every other format. Unity follows each format's own layout, so data for
        /// ARGB32, BGRA32 and the other formats loads differently there; GetRawTextureData below
        /// writes the same fixed order.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            int bytes = format == TextureFormat.RGB24 ? 3 : 4;
            if (data == null || data.Length < width * height * bytes) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < width * height; i++)
                pixels[i] = Stored(new Color32(data[i * bytes], data[i * bytes + 1], data[i * bytes + 2], bytes == 4 ? data[i * bytes + 3] : (byte)255));
        }

        public byte[] GetRawTextureData()
        {
            int bytes = format == TextureFormat.RGB24 ? 3 : 4;
            var data = new byte[width * height * bytes];
            for (int i = 0; i < width * height; i++)
            {
                Color32 c = pixels[i];
                data[i * bytes] = c.r; data[i * bytes + 1] = c.g; data[i * bytes + 2] = c.b;
                if (bytes == 4) data[i * bytes + 3] = c.a;
            }
            return data;
        }

        // Used by ImageConversion.LoadImage.
        internal void Load(int w, int h, TextureFormat f, Color[] bottomUp) { width = w; height = h; format = f; pixels = bottomUp; isReadable = true; }
    }

    public partial class RenderTexture : Texture
    {
        static readonly Stack<RenderTexture> pool = new Stack<RenderTexture>();
        bool created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format; name = "";
        }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }

        public bool Create() { created = true; return true; }
        public bool IsCreated() => created;
        public void Release() { created = false; pixels = null; }
        public void DiscardContents() { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            foreach (var rt in pool)
                if (rt != null && rt.width == width && rt.height == height && rt.depth == depthBuffer && rt.format == format)
                {
                    var keep = new Stack<RenderTexture>(); 
                    while (pool.Count > 0) { var x = pool.Pop(); if (x != rt) keep.Push(x); }
                    while (keep.Count > 0) pool.Push(keep.Pop());
                    return rt;
                }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        /// <summary>
        /// A released texture stays in this pool until ResetState clears it; Unity frees temporary
        /// textures that go unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !pool.Contains(temp)) pool.Push(temp); }

        internal static void ResetState() { active = null; pool.Clear(); }
    }
}
