using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// Textures drawn in code, for effects that should not need an art folder.
    /// </summary>
    public static class GeneratedTextures
    {
        /// <summary>
        /// Each is made once and kept. Unity's null check also rebuilds one that was destroyed.
        /// </summary>
        private static Texture2D softBlob;
        private static Texture2D flameTongues;

        /// <summary>
        /// A soft round blob, white, fading to nothing at the edge, for particles that should be small and soft at the same time.
        /// </summary>
        public static Texture2D SoftBlob()
        {
            if (softBlob != null)
            {
                return softBlob;
            }
            const int size = 48;
            // Clamp keeps edge pixels from sampling the opposite side when filtered.
            softBlob = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "Soft Blob (generated)"
            };
            // The centre sits between pixels at (23.5, 23.5), so the blob is symmetric across all
            // 48.
            Vector2 centre = new Vector2(size - 1, size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Divided by the half-width, 24: this gives 0 at the centre, about 0.98 at the
                    // middle of an edge, and about 1.38 at a corner, where the clamp below gives
                    // 0.
                    float distance = Vector2.Distance(new Vector2(x, y), centre) / (size * 0.5f);
                    // Squared, so there is nothing left up against the rim - a hard circle showing through is what this exists to hide.
                    float solid = Mathf.Clamp01(1f - distance);
                    softBlob.SetPixel(x, y, new Color(1f, 1f, 1f, solid * solid));
                }
            }
            softBlob.Apply();
            return softBlob;
        }

        /// <summary>
        /// Four little flames, tiled 2 by 2, for a flame particle's texture sheet: shaped noise, faded out before the edge of its own patch so one tile cannot bleed into the next when the particle system takes a different frame. Mipmapped.
        /// </summary>
        public static Texture2D FlameTongues()
        {
            if (flameTongues != null)
            {
                return flameTongues;
            }
            const int tile = 64, patches = 2, size = tile * patches;
            flameTongues = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "Flame Tongues (generated)"
            };
            Color[] pixels = new Color[size * size];
            for (int p = 0; p < patches * patches; p++)
            {
                // Patch 0 starts at (0,0), 1 at (64,0), 2 at (0,64) and 3 at (64,64).
                int offsetX = p % patches * tile, offsetY = p / patches * tile;
                // A different seed per patch keeps the four flames from matching.
                float seed = 17.3f * (p + 1);
                for (int y = 0; y < tile; y++)
                {
                    for (int x = 0; x < tile; x++)
                    {
                        // Pixel centres map to -1..1: x=0 gives about -0.984 and x=63 about 0.984.
                        float fromCentreX = (x + 0.5f) / tile * 2f - 1f;
                        float fromCentreY = (y + 0.5f) / tile * 2f - 1f;
                        // Narrower side to side than up and down, and reaching further above the middle than below: this is what makes a flame rather than a ball.
                        float distance = Mathf.Sqrt(fromCentreX * fromCentreX * 1.6f +
                            (fromCentreY < 0f ? fromCentreY * fromCentreY : fromCentreY * fromCentreY * 0.7f));
                        // Four octaves with amplitudes 0.55, 0.275, 0.1375 and 0.069, summing to
                        // about 1.03.
                        float noise = 0f, amplitude = 0.55f, frequency = 2.2f;
                        for (int octave = 0; octave < 4; octave++)
                        {
                            noise += amplitude * Mathf.PerlinNoise(
                                fromCentreX * frequency + seed, fromCentreY * frequency * 1.4f + seed * 0.37f);
                            amplitude *= 0.5f;
                            frequency *= 2.1f;
                        }
                        float shape = Mathf.Clamp01(1f - distance) * 1.25f;
                        shape = Mathf.Clamp01(shape * (0.35f + noise * 1.25f) - 0.08f);
                        // Smoothstep, so the alpha eases in at both ends instead of ending on a
                        // ramp.
                        shape = shape * shape * (3f - 2f * shape);
                        // Faded out before the patch edge, so one tile cannot bleed into the next.
                        float inBounds = Mathf.Clamp01((tile / 2 - Mathf.Max(Mathf.Abs(x - tile / 2 + 0.5f), Mathf.Abs(y - tile / 2 + 0.5f))) / 3f);
                        // With the fade above, the outermost pixel of a patch keeps about 0.17 of
                        // its alpha, (32 - 31.5) / 3, and full alpha begins three pixels in.
                        pixels[(offsetY + y) * size + offsetX + x] = new Color(1f, 1f, 1f, shape * inBounds);
                    }
                }
            }
            flameTongues.SetPixels(pixels);
            // Mipmaps are built from the pixels just set. The fade keeps a lower level of one
            // patch from taking much from its neighbour.
            flameTongues.Apply(updateMipmaps: true);
            return flameTongues;
        }
    }
}
