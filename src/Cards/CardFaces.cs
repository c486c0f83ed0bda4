using UnityEngine;

namespace Husk.Cards
{
    /// <summary>
    /// The picture of every card, made when the game first asks for it: one atlas of thirteen
    /// columns (ace to king) and five rows (the four suits, then the back). Each face is a plain
    /// tile for now; the back is the one dark tile.
    /// </summary>
    public static class CardFaces
    {
        const int Columns = 13, Rows = 5;
        const int TileWidth = 32, TileHeight = 45;

        static Texture2D atlas;

        public static Texture2D Atlas
        {
            get
            {
                if (atlas == null) atlas = Paint();
                return atlas;
            }
        }

        /// <summary>Where a card's tile lies in the atlas, in UV (0 to 1, from the bottom left).
        /// Hidden and None show the back.</summary>
        public static Rect UvOf(byte card)
        {
            int col = 0, row = Rows - 1;
            if (card < Card.InADeck)
            {
                col = Card.Rank(card) - 1;
                row = (int)Card.Suit(card);
            }
            // Row 0 is the top of the picture, and UV counts from the bottom.
            return new Rect(col / (float)Columns, (Rows - 1 - row) / (float)Rows, 1f / Columns, 1f / Rows);
        }

        static Texture2D Paint()
        {
            var t = new Texture2D(Columns * TileWidth, Rows * TileHeight, TextureFormat.RGBA32, false)
            {
                name = "CardFaces",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var face = new Color32(240, 236, 226, 255);
            var back = new Color32(110, 24, 28, 255);
            var pixels = new Color32[t.width * t.height];
            for (int y = 0; y < t.height; y++)
            {
                // The bottom row of tiles (y from 0) is the back row.
                bool isBack = y < TileHeight;
                for (int x = 0; x < t.width; x++)
                    pixels[y * t.width + x] = isBack && x < TileWidth ? back : face;
            }
            t.SetPixels32(pixels);
            t.Apply();
            return t;
        }
    }
}
