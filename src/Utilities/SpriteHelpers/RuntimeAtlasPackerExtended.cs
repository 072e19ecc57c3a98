using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyreRex.Utilities.SpriteHelpers
{
    /// <summary>
    /// Packs textures into atlas pages of a fixed size, shelf by shelf: left to right along a row,
    /// and a new row above the tallest texture of the row when the next one doesn't fit. A texture
    /// that fits nowhere on the current page starts a new page, one larger than the page size if
    /// the texture itself is larger.
    /// </summary>
    public class RuntimeAtlasPackerExtended
    {
        /// <summary>
        /// Page width and height used when the given size is 0 or less.
        /// </summary>
        public const int DefaultPageSize = 512;

        private readonly int Width, Height, Padding;
        private readonly TextureFormat Format;
        private readonly List<RuntimeAtlasPageExtended> Pages = new List<RuntimeAtlasPageExtended>();
        // The free place on the last page: where the next texture goes and the height of its row.
        private int ShelfX, ShelfY, ShelfHeight;

        public RuntimeAtlasPackerExtended(int width, int height, TextureFormat format, int padding)
        {
            Width = width > 0 ? width : DefaultPageSize;
            Height = height > 0 ? height : DefaultPageSize;
            Format = format;
            Padding = Math.Max(padding, 0);
        }

        /// <summary>
        /// Copies the texture's pixels into a page and returns where they are. The page texture is
        /// applied only when apply is true (or by Apply later).
        /// </summary>
        public RuntimeAtlasSegmentExtended Pack(Texture2D texture, string name, bool apply)
        {
            if (texture == null) throw new ArgumentNullException("texture", "No texture to pack for sprite '" + name + "'.");
            int w = texture.width, h = texture.height;
            if (!Place(w, h, out int x, out int y))
            {
                Pages.Add(new RuntimeAtlasPageExtended(new Texture2D(Math.Max(Width, w), Math.Max(Height, h), Format, false)));
                ShelfX = ShelfY = ShelfHeight = 0;
                Place(w, h, out x, out y);
            }
            RuntimeAtlasPageExtended page = Pages[Pages.Count - 1];
            page.Texture.SetPixels(x, y, w, h, texture.GetPixels());
            RuntimeAtlasSegmentExtended segment = new RuntimeAtlasSegmentExtended(page, x, y, w, h);
            page.Rects.Add(new Rect(x, y, w, h));
            page.Segments.Add(segment);
            if (apply) page.Texture.Apply();
            return segment;
        }

        public RuntimeAtlasPageExtended GetPageFromSegment(RuntimeAtlasSegmentExtended segment)
        {
            return segment == null ? null : segment.Page;
        }

        public void Apply()
        {
            foreach (RuntimeAtlasPageExtended page in Pages) page.Texture.Apply();
        }

        private bool Place(int w, int h, out int x, out int y)
        {
            x = y = 0;
            if (Pages.Count == 0) return false;
            Texture2D texture = Pages[Pages.Count - 1].Texture;
            if (ShelfX + w > texture.width) { ShelfY += ShelfHeight + Padding; ShelfX = 0; ShelfHeight = 0; }
            if (ShelfX + w > texture.width || ShelfY + h > texture.height) return false;
            x = ShelfX; y = ShelfY;
            ShelfX += w + Padding;
            ShelfHeight = Math.Max(ShelfHeight, h);
            return true;
        }
    }

    /// <summary>
    /// One atlas texture with the places of the sprites in it.
    /// </summary>
    public class RuntimeAtlasPageExtended
    {
        public Texture2D Texture;
        public List<Rect> Rects = new List<Rect>();
        public List<RuntimeAtlasSegmentExtended> Segments = new List<RuntimeAtlasSegmentExtended>();

        public RuntimeAtlasPageExtended(Texture2D texture)
        {
            Texture = texture;
        }
    }

    /// <summary>
    /// The place of one sprite in a page, in pixels with row 0 at the bottom of the texture.
    /// </summary>
    public class RuntimeAtlasSegmentExtended
    {
        public RuntimeAtlasPageExtended Page;
        public int X, Y, Width, Height;

        public RuntimeAtlasSegmentExtended(RuntimeAtlasPageExtended page, int x, int y, int width, int height)
        {
            Page = page;
            X = x; Y = y; Width = width; Height = height;
        }
    }
}
