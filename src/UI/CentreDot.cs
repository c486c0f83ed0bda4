using UnityEngine;

namespace Husk.UI
{
    /// <summary>
    /// The dot in the middle of the screen. At rest it is small and pale. The moment the crosshair is
    /// on something you can use it grows and turns amber.
    /// </summary>
    public static class CentreDot
    {
        /// <summary>
        /// Both sizes are in pixels at 1080 lines tall. The caller multiplies them by the screen
        /// scale.
        /// </summary>
        public const float RestSize = 6f;
        public const float UsableSize = 8f;

        public const float RestAlpha = 0.85f;
        public const float UsableAlpha = 1f;

        /// <summary>How quickly it settles, in "how full" per second. Short enough to feel immediate,
        /// long enough that aiming across a shelf does not strobe.</summary>
        public const float Ease = 14f;

        static Texture2D dot;

        /// <summary>
        /// One soft-edged dot, drawn once into a small texture and reused at any size.
        /// </summary>
        public static Texture2D Texture
        {
            get
            {
                if (dot != null) return dot;
                // Built on first use and cached in a static. HideAndDontSave keeps it alive across
                // scene loads and out of saved scenes.
                var t = new Texture2D(32, 32, TextureFormat.RGBA32, mipChain: false) { name = "CentreDot" };
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                t.hideFlags = HideFlags.HideAndDontSave;
                dot = t;
                var p = new Color32[32 * 32];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        // Maps each pixel centre to -1..1, so x = 0 gives -0.96875 and x = 31
                        // gives 0.96875.
                        float px = (x + 0.5f) / 32f * 2f - 1f, py = (y + 0.5f) / 32f * 2f - 1f;
                        float d = Mathf.Sqrt(px * px + py * py);
                        p[y * 32 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255 * Coverage(d)));
                    }
                dot.SetPixels32(p);
                dot.Apply(updateMipmaps: false);
                return dot;
            }
        }

        /// <summary>How much of the dot covers a point at radius <paramref name="r"/>: solid inside,
        /// fading smoothly to nothing at the edge.</summary>
        public static float Coverage(float r)
        {
            // Fully solid up to r = 0.75, then a smoothstep down to nothing at r = 1. For example,
            // r = 0.875 gives t = 0.5 and coverage 0.5. The texture corners (r > 1) are fully
            // transparent.
            float t = Mathf.Clamp01((r - 0.75f) / 0.25f);
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>Shown while the setting is on and the game is playing, unless something covers the
        /// screen or the player is down.</summary>
        public static bool Shown(bool setting, bool playing, bool covered, bool downed)
            => setting && playing && !covered && !downed;

        /// <summary>
        /// At usable = 0.5 and scale 1 this gives 7 px. Values outside 0..1 are clamped.
        /// </summary>
        public static float Size(float usable, float scale)
            => Mathf.Lerp(RestSize, UsableSize, Mathf.Clamp01(usable)) * scale;

        public static Color Colour(float usable)
        {
            float u = Mathf.Clamp01(usable);
            var c = Color.Lerp(UiStyle.Pale, UiStyle.Amber, u);
            c.a = Mathf.Lerp(RestAlpha, UsableAlpha, u);
            return c;
        }

        /// <summary>Move towards where it wants to be, at a fixed rate regardless of the frame's length.</summary>
        public static float Towards(float now, bool usable, float dt)
            => Mathf.MoveTowards(now, usable ? 1f : 0f, Mathf.Max(0f, dt) * Ease);

        /// <summary>
        /// Relative to 1080 lines and never below 0.5. A 720-line screen gives 0.667 and a
        /// 2160-line screen gives 2.
        /// </summary>
        public static float ScreenScale => Mathf.Max(0.5f, Screen.height / 1080f);

        public static void Draw(float usable, float scale)
        {
            float size = Size(usable, scale);
            var colour = Colour(usable);
            var texture = Texture;
            var previous = GUI.color;
            float cx = Screen.width * 0.5f, cy = Screen.height * 0.5f;

            // A faint shadow underneath, so it still reads against bright wood.
            float shadow = size + 4f * scale;
            // The shadow goes first and is 4*scale wider, so a dark ring shows around the dot.
            // Both share the same centre.
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(cx - shadow * 0.5f, cy - shadow * 0.5f, shadow, shadow), texture);
            GUI.color = colour;
            GUI.DrawTexture(new Rect(cx - size * 0.5f, cy - size * 0.5f, size, size), texture);
            // Restored so later OnGUI drawing is not tinted by the dot's colour.
            GUI.color = previous;
        }
    }
}
