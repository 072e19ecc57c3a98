// Stand-in for the game engine's textures (UnityEngine): Texture, Texture2D (pixels kept in memory, row 0 at the
// bottom as in the engine), FilterMode, TextureFormat, and ImageConversion (PNG load/save via StbImageSharp).
using System;
using System.IO;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width { get { return m_width; } }
        public int height { get { return m_height; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        int w { get { return m_width; } }
        int h { get { return m_height; } }
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Reinitialize(width, height); }

        internal void Reinitialize(int width, int height, Color32[] data = null)
        {
            m_width = width; m_height = height;
            pixels = data ?? new Color32[width * height];
        }

        int Index(int x, int y) { return Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1); }

        public Color GetPixel(int x, int y) { return pixels[Index(x, y)]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors) { Check(colors.Length, w * h); Array.Copy(colors, pixels, pixels.Length); }
        public Color[] GetPixels() { return GetPixels(0, 0, w, h); }
        public void SetPixels(Color[] colors) { SetPixels(0, 0, w, h, colors); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) result[j * blockWidth + i] = pixels[(y + j) * w + x + i];
            return result;
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            Check(colors.Length, blockWidth * blockHeight);
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) pixels[(y + j) * w + x + i] = colors[j * blockWidth + i];
        }

        void CheckBlock(int x, int y, int bw, int bh)
        {
            if (x < 0 || y < 0 || bw < 0 || bh < 0 || x + bw > w || y + bh > h)
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + "," + y + "," + bw + "," + bh + ") on " + w + "x" + h);
        }

        static void Check(int got, int need) { if (got < need) throw new ArgumentException("Array size must be at least " + need + ", is " + got); }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (or JPG) into the texture, resizing it; false (texture unchanged) if the data is not an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++) // file rows are top-down, engine rows bottom-up
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.Reinitialize(img.Width, img.Height, px);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            Color32[] px = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x];
                    int d = (y * w + x) * 4;
                    data[d] = c.r; data[d + 1] = c.g; data[d + 2] = c.b; data[d + 3] = c.a;
                }
            using (var stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }
}
