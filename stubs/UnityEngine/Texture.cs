// Stand-in for the game engine's textures (UnityEngine): Texture, Texture2D (pixels kept in memory, row 0 at the
// bottom as in the engine), FilterMode, TextureFormat, and ImageConversion (PNG load/save via StbImageSharp).
using System;
using System.IO;

namespace UnityEngine
{
    public enum FilterMode { Point }
    public enum TextureFormat { ARGB32 = 5 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width { get { return m_width; } }
        public int height { get { return m_height; } }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        int w { get { return m_width; } }
        int h { get { return m_height; } }

        public Texture2D(int width, int height) { Reinitialize(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height); }

        internal void Reinitialize(int width, int height, Color32[] data = null)
        {
            m_width = width; m_height = height;
            pixels = data ?? new Color32[width * height];
        }

        int Index(int x, int y) { return Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1); }

        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge here; Unity clamps or
        /// repeats them according to the texture's wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) { return pixels[Index(x, y)]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        public Color[] GetPixels() { return Array.ConvertAll(pixels, c => (Color)c); }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > w || y + blockHeight > h)
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + "," + y + "," + blockWidth + "," + blockHeight + ") on " + w + "x" + h);
            if (colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Array size must be at least " + blockWidth * blockHeight + ", is " + colors.Length);
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) pixels[(y + j) * w + x + i] = colors[j * blockWidth + i];
        }

        /// <summary>
        /// The body is empty because the pixels are only kept in memory and there is nothing to
        /// upload; in Unity, Apply sends the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (or JPG) into the texture, resizing it; false (texture unchanged) if the data is not an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult img;
            // StbImageSharp also decodes formats such as BMP, TGA and GIF, so this stub loads
            // those too, while Unity's LoadImage takes only PNG and JPG data.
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
