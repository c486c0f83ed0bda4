/*
 * Maps between named presets and full GraphicsChoices: Of builds each preset, Which finds the
 * preset a set of choices equals, Parse reads a name, and PickFor chooses a starting preset from
 * the machine's graphics card and memory. Which and Parse walk preset values 0 to 3 and pair value
 * i with Names[i], so the enum order and Names must stay aligned.
 */
using System;

namespace Husk.Core
{
    public static class GraphicsPresets
    {
        /// <summary>
        /// The Parse loop stops before Custom at index 4, so "custom" parses to null.
        /// </summary>
        public static readonly string[] Names = { "Ultra", "High", "Medium", "Potato", "Custom" };

        public static GraphicsChoices Of(GraphicsPreset preset)
        {
            // Any other value, High and Custom included, gets the High choices; their 450 m draw
            // and 70 m interior distances are the figures GraphicsBudget divides by.
            switch (preset)
            {
                case GraphicsPreset.Ultra:
                    return new GraphicsChoices
                    {
                        renderScale = 1f, cornDensity = 1f, cornRichReach = 50f, cornPlainReach = 75f, cornCardReach = 120f,
                        houseCornDetail = 10f, houseCornShadows = 10f, softShadows = true, shadowSize = 3, fogQuality = 1,
                        textureQuality = 0, antiAliasing = 2, drawDistance = 550f, interiorDistance = 90f,
                        grime = true, clutter = true, clouds = true, moonShadows = 16
                    };
                case GraphicsPreset.Medium:
                    return new GraphicsChoices
                    {
                        renderScale = 0.85f, cornDensity = 0.75f, cornRichReach = 22f, cornPlainReach = 45f, cornCardReach = 95f,
                        houseCornDetail = 4f, houseCornShadows = 4f, softShadows = true, shadowSize = 1, fogQuality = 1,
                        textureQuality = 0, antiAliasing = 1, drawDistance = 330f, interiorDistance = 50f,
                        grime = true, clutter = true, clouds = true, moonShadows = 8
                    };
                case GraphicsPreset.Potato:
                    return new GraphicsChoices
                    {
                        renderScale = 0.67f, cornDensity = 0.4f, cornRichReach = 0f, cornPlainReach = 25f, cornCardReach = 95f,
                        houseCornDetail = 0f, houseCornShadows = 0f, softShadows = false, shadowSize = 0, fogQuality = 0,
                        textureQuality = 1, antiAliasing = 0, drawDistance = 200f, interiorDistance = 35f,
                        grime = false, clutter = false, clouds = false, moonShadows = 0
                    };
                default:
                    return new GraphicsChoices
                    {
                        renderScale = 1f, cornDensity = 1f, cornRichReach = 38f, cornPlainReach = 62f, cornCardReach = 95f,
                        houseCornDetail = 7f, houseCornShadows = 7f, softShadows = true, shadowSize = 2, fogQuality = 1,
                        textureQuality = 0, antiAliasing = 2, drawDistance = 450f, interiorDistance = 70f,
                        grime = true, clutter = true, clouds = true, moonShadows = 16
                    };
            }
        }

        /// <summary>
        /// The first preset equal under the tolerant Equals wins. Choices are compared as given,
        /// unclamped, and anything else is Custom.
        /// </summary>
        public static GraphicsPreset Which(GraphicsChoices choices)
        {
            for (int i = 0; i < 4; i++)
            {
                if (Of((GraphicsPreset)i).Equals(choices)) return (GraphicsPreset)i;
            }
            return GraphicsPreset.Custom;
        }

        /// <summary>
        /// Names are trimmed and matched ignoring case, so " ultra " gives Ultra; null or empty
        /// gives null.
        /// </summary>
        public static GraphicsPreset? Parse(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            for (int i = 0; i < 4; i++)
            {
                if (string.Equals(Names[i], name.Trim(), StringComparison.OrdinalIgnoreCase)) return (GraphicsPreset)i;
            }
            return null;
        }

        /// <summary>
        /// Ultra is never picked; integrated graphics or under 2000 MB of graphics memory goes
        /// straight to Potato.
        /// </summary>
        public static GraphicsPreset PickFor(PcDescription pc)
        {
            if (pc.IsIntegrated || pc.graphicsMemoryMB < 2000) return GraphicsPreset.Potato;
            // Padding with spaces lets " GT " and " MX" match at the start or end of the name too,
            // not just inside it.
            string name = " " + pc.CleanName + " ";
            if (name.Contains("GTX 9") || name.Contains("GTX 7") || name.Contains("GTX 6") || name.Contains("GTX 1050") ||
                name.Contains(" GT ") || name.Contains(" MX") || name.Contains("RX 550") || name.Contains("RX 560") ||
                name.Contains("R9 ") || name.Contains("R7 ") ||
                pc.graphicsMemoryMB < 3500 || pc.systemMemoryMB < 7000)
                return GraphicsPreset.Medium;
            // Anything that passes every test above gets High.
            return GraphicsPreset.High;
        }
    }
}
