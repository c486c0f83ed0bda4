using UnityEngine;
using Husk.Core;

namespace Husk.Growth
{
    /// <summary>Where each part of the corn plant lies in its shared texture atlas</summary>
    public static class CornAtlas
    {
        public const float Width = 1024f, Height = 512f;
        const float Margin = 0.035f;

        public enum Part { LeafA, LeafB, LeafC, HuskA, HuskB, Ear, Stem, Tassel, Plant, Silk }

        // Left column and width of each part's strip, in texture pixels
        static readonly int[] Left = { 0, 128, 256, 384, 448, 512, 640, 704, 768, 960 };
        static readonly int[] Across = { 128, 128, 128, 64, 64, 128, 64, 64, 192, 64 };

        /// <summary>A part's strip, as fractions of the atlas: sx, sy, swidth, sheight</summary>
        public static Rect Strip(Part part)
        {
            return new Rect(Left[(int)part] / Width, 0f, Across[(int)part] / Width, 1f);
        }

        /// <summary>
        /// A point inside a part, by where along it (u, 0 at the root) and across it (v).
        /// The padding keeps colours from one part out of the next when it is filtered.
        /// </summary>
        public static Vector2 Point(Part part, float u, float v)
        {
            Rect s = Strip(part);
            // Only u is padded, by Margin of the strip's width on each side; v spans the full
            // height. LeafB at u = 0 gives 0.125 + 0.125 × 0.035 ≈ 0.1294.
            return new Vector2(s.x + s.width * (Margin + (1f - 2f * Margin) * Mathf.Clamp01(u)),
                               Mathf.Clamp01(v));
        }

        /// <summary>Which part a position along the atlas belongs to</summary>
        public static Part PartAt(float u)
        {
            // Scanned from the right, so the last strip starting at or before u wins. The 0.0001
            // slack lets a value a hair below a strip's left edge count as that strip.
            for (int i = Left.Length - 1; i >= 0; i--)
                if (u >= Left[i] / Width - 0.0001f) return (Part)i;
            return Part.LeafA;
        }
    }
}
