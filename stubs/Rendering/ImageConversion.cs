// Stand-in for UnityEngine.ImageConversion: PNG and JPG encoding and image loading through StbImageWriteSharp and
// StbImageSharp (rows are flipped: textures keep their bottom row first, image files their top row).
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        static byte[] Rgba(Texture2D tex, bool alpha)
        {
            int w = tex.width, h = tex.height, n = alpha ? 4 : 3;
            Color[] px = tex.GetPixels();
            var data = new byte[w * h * n];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x];
                    int o = (y * w + x) * n;
                    data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b;
                    if (alpha) data[o + 3] = c.a;
                }
            return data;
        }

        static bool HasAlpha(TextureFormat f) => f != TextureFormat.RGB24 && f != TextureFormat.RGB565 && f != TextureFormat.R8 && f != TextureFormat.R16;

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = HasAlpha(tex.format);
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(Rgba(tex, alpha), tex.width, tex.height,
                alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, stream);
            return stream.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using var stream = new MemoryStream();
            new ImageWriter().WriteJpg(Rgba(tex, false), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, Math.Clamp(quality, 1, 100));
            return stream.ToArray();
        }

        // Replaces the texture's size and pixels with the decoded image; false when the data is not an image.
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null) return false;
            int w = img.Width, h = img.Height;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = (y * w + x) * 4;
                    px[(h - 1 - y) * w + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            bool png = data.Length > 4 && data[0] == 0x89 && data[1] == 0x50;
            tex.Load(w, h, png ? TextureFormat.RGBA32 : TextureFormat.RGB24, px);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }
}
