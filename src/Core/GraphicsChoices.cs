/*
 * Holds one value per Graphics menu setting, with a tolerant equality, a Clamped step that pulls
 * each value into range and nests the corn reaches, and two derived values. GraphicsBudget.For
 * costs a clamped copy, and GraphicsPresets.Which matches choices against presets through Equals.
 */
using System;
using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// One value per thing the Graphics menu changes.
    /// </summary>
    [Serializable]
    public struct GraphicsChoices : IEquatable<GraphicsChoices>
    {
        public float renderScale;
        public float cornDensity;
        public float cornRichReach;
        public float cornPlainReach;
        public float cornCardReach;
        public float houseCornDetail;
        public float houseCornShadows;
        public bool softShadows;
        public int shadowSize;
        public int fogQuality;
        public int textureQuality;
        public int antiAliasing;
        public float drawDistance;
        public float interiorDistance;
        public bool grime;
        public bool clutter;
        public bool clouds;
        public int moonShadows;

        /// <summary>
        /// Floats match within 0.005, so small rounding differences still equal a preset; ints and
        /// bools must match exactly.
        /// </summary>
        public bool Equals(GraphicsChoices o)
        {
            return Near(renderScale, o.renderScale) && Near(cornDensity, o.cornDensity) &&
                   Near(cornRichReach, o.cornRichReach) && Near(cornPlainReach, o.cornPlainReach) &&
                   Near(cornCardReach, o.cornCardReach) && Near(houseCornDetail, o.houseCornDetail) &&
                   Near(houseCornShadows, o.houseCornShadows) && softShadows == o.softShadows &&
                   shadowSize == o.shadowSize && fogQuality == o.fogQuality &&
                   textureQuality == o.textureQuality && antiAliasing == o.antiAliasing &&
                   Near(drawDistance, o.drawDistance) && Near(interiorDistance, o.interiorDistance) &&
                   grime == o.grime && clutter == o.clutter && clouds == o.clouds &&
                   moonShadows == o.moonShadows;
        }

        public override bool Equals(object obj)
        {
            return obj is GraphicsChoices other && Equals(other);
        }

        /// <summary>
        /// Only six fields feed the hash, with floats rounded to hundredths or whole units; the
        /// rest take part only in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Mathf.RoundToInt(renderScale * 100f), Mathf.RoundToInt(cornDensity * 100f),
                shadowSize, textureQuality, antiAliasing, Mathf.RoundToInt(drawDistance));
        }

        private static bool Near(float a, float b)
        {
            return Mathf.Abs(a - b) < 0.005f;
        }

        /// <summary>
        /// Returns a clamped copy and leaves this value unchanged. Each reach is first raised to at
        /// least the one inside it, so rich 60 with plain 30 becomes plain 60, and card reach
        /// follows plain the same way.
        /// </summary>
        public GraphicsChoices Clamped()
        {
            GraphicsChoices c = this;
            c.renderScale = Mathf.Clamp(c.renderScale, 0.5f, 1f);
            c.cornDensity = Mathf.Clamp(c.cornDensity, 0.25f, 1f);
            c.cornRichReach = Mathf.Clamp(c.cornRichReach, 0f, 60f);
            c.cornPlainReach = Mathf.Clamp(Mathf.Max(c.cornPlainReach, c.cornRichReach), 10f, 90f);
            c.cornCardReach = Mathf.Clamp(Mathf.Max(c.cornCardReach, c.cornPlainReach), 20f, 140f);
            c.houseCornDetail = Mathf.Clamp(c.houseCornDetail, 0f, 14f);
            c.houseCornShadows = Mathf.Clamp(c.houseCornShadows, 0f, 14f);
            c.shadowSize = Mathf.Clamp(c.shadowSize, 0, 3);
            c.fogQuality = Mathf.Clamp(c.fogQuality, 0, 1);
            c.textureQuality = Mathf.Clamp(c.textureQuality, 0, 2);
            c.antiAliasing = Mathf.Clamp(c.antiAliasing, 0, 2);
            c.drawDistance = Mathf.Clamp(c.drawDistance, 120f, 600f);
            c.interiorDistance = Mathf.Clamp(c.interiorDistance, 25f, 120f);
            c.moonShadows = Mathf.Clamp(c.moonShadows, 0, 16);
            return c;
        }

        /// <summary>512 x 2^size.</summary>
        public int ShadowPixels
        {
            // Gives 512, 1024, 2048 or 4096 for sizes 0 to 3; it clamps here too, so unclamped
            // choices still give a valid size.
            get { return 512 << Mathf.Clamp(shadowSize, 0, 3); }
        }

        public float LodBias
        {
            // 450 m gives 2; the clamp lifts 120 m from 0.53 to 0.6 and caps the value at 3.
            get { return Mathf.Clamp(2f * drawDistance / 450f, 0.6f, 3f); }
        }
    }
}
