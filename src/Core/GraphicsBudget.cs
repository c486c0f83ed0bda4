/*
 * Estimates what a set of graphics choices costs in graphics memory, system memory, graphics-card
 * time and processor time, and turns that into four bars measured against one machine's limits.
 * For clamps the choices, counts corn plants per detail tier from the ring tables through
 * PlantsBetween, and sums Cost figures into a Usage. Bars divides the Usage timings by GpuSpeed
 * and CpuSpeed and compares its memory with GraphicsMemoryLimitMB and MemoryLimitMB. Nothing is
 * stored between calls.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Husk.Core
{
    public static class GraphicsBudget
    {
        /// <summary>
        /// 1000 / 60 ms; the timing bars divide by this, so a share above 1 means slower than 60
        /// fps.
        /// </summary>
        public const float FrameMs = 16.666666f;

        /// <summary>
        /// MB constants add straight to memory, BytesPerPixel ones multiply pixel counts, and
        /// Points ones weight plants by tier. Ms ones are frame milliseconds, most of them scaled
        /// in For by a pixel share, a distance or a count.
        /// </summary>
        public static class Cost
        {
            public const float TexturesFullMB = 614f;
            public const float TexturesScaledShare = 0.98f;
            public const float MeshesMB = 420f;
            public const float FixedMB = 350f;
            public const float BytesPerCornPoint = 100f;
            public const float RichPoints = 426f;
            public const float PlainPoints = 105f;
            public const float CardPoints = 8f;
            public const float ScaledBytesPerPixel = 12f;
            public const float SmaaBytesPerPixel = 8f;
            public const float NativeBytesPerPixel = 8f;
            public const float UpscaleBytesPerPixel = 4f;
            public const float ShadowBytesPerPixel = 2f;
            public const float RamBaseMB = 1450f;
            public const float RamBytesPerCornPoint = 100f;
            public const float RamForWindowsMB = 2500f;
            public const float GpuPixelsMs = 1.32f;
            public const float GpuFogWispsMs = 0.235f;
            public const float GpuCloudsMs = 0.12f;
            public const float GpuMoonShadowMs = 0.018f;
            public const float GpuSmaaMs = 0.07f;
            public const float GpuFxaaMs = 0.03f;
            public const float GpuPerMillionCornPointsMs = 0.03f;
            public const float GpuShadowMapMs = 0.03f;
            public const float GpuSoftShadowMs = 0.12f;
            public const float GpuHouseCornShadowPerMetreMs = 0.012f;
            public const float GpuHouseCornDetailPerMetreMs = 0.006f;
            public const float GpuGrimeMs = 0.03f;
            public const float GpuClutterMs = 0.04f;
            public const float GpuDrawDistanceMs = 0.79f;
            public const float GpuInteriorMs = 0.05f;
            public const float CpuBaseMs = 1.55f;
            public const float CpuDrawDistanceMs = 0.25f;
            public const float CpuCornChunksMs = 0.05f;
            public const float CpuGrimeMs = 0.03f;
            public const float CpuClutterMs = 0.05f;
            public const float CpuInteriorMs = 0.1f;
            public const float CpuHouseCornPerMetreMs = 0.025f;
            public const float CpuMoonShadowsMs = 0.02f;
            public const float CpuShadowMapMs = 0.06f;
            public const float OuterCardPlants = 7500f;
            public const float PathPlants = 1080f;

            /// <summary>Plants in each ten metre ring around the camera.</summary>
            public static readonly float[] WholePlantsPerRing =
                { 0f, 0f, 254f, 2416f, 3939f, 5621f, 10048f, 13519f, 15791f, 18111f, 20283f, 22618f, 24768f, 25580f };

            /// <summary>
            /// Uses the same ten metre rings as WholePlantsPerRing; fourteen entries reach 140 m,
            /// the largest cornCardReach that Clamped allows.
            /// </summary>
            public static readonly float[] CardPlantsPerRing =
                { 0f, 0f, 185f, 1732f, 2843f, 4048f, 7235f, 9741f, 11391f, 13017f, 14693f, 16254f, 17940f, 18217f };
        }

        /// <summary>
        /// share is usage over limit; estimate marks the two timing rows, which rest on guessed
        /// hardware speed.
        /// </summary>
        public struct Bar
        {
            public string label;
            public string words;
            public float share;
            public bool estimate;

            public bool Over
            {
                get { return share > 1f; }
            }
        }

        /// <summary>
        /// Totals before any machine is considered: times are for a speed of 1, and plant counts
        /// already include density.
        /// </summary>
        public struct Usage
        {
            public float graphicsMemoryMB;
            public float memoryMB;
            public float gpuMs;
            public float cpuMs;
            public float richPlants;
            public float plainPlants;
            public float cardPlants;
            public float cornPoints;
        }

        /// <summary>Plants between two distances, each ten metre ring shared out by area.</summary>
        public static float PlantsBetween(float[] rings, float from, float to)
        {
            if (to <= from) return 0f;
            float total = 0f;
            for (int ring = 0; ring < rings.Length; ring++)
            {
                float inner = ring * 10f;
                float outer = inner + 10f;
                float start = Mathf.Max(inner, from);
                float end = Mathf.Min(outer, to);
                // Each ring counts by the share of its area inside [from, to], with area growing
                // as radius squared: from 20 to 25 in ring 2 takes (625 - 400) / (900 - 400) =
                // 0.45 of its 254 plants, about 114. Reversed ranges and distances past the last
                // ring add nothing.
                if (end > start)
                    total += rings[ring] * (end * end - start * start) / (outer * outer - inner * inner);
            }
            return total;
        }

        public static Usage For(GraphicsChoices c, int width, int height)
        {
            // Clamping keeps rich ≤ plain ≤ card reach, so the three plant bands below never
            // overlap or run backwards.
            c = c.Clamped();
            Usage u = default(Usage);
            u.richPlants = PlantsBetween(Cost.WholePlantsPerRing, 0f, c.cornRichReach) * c.cornDensity;
            u.plainPlants = (PlantsBetween(Cost.WholePlantsPerRing, c.cornRichReach, c.cornPlainReach) +
                             (c.cornPlainReach >= 50f ? Cost.PathPlants : 0f)) * c.cornDensity;
            // OuterCardPlants is charged at every setting, so even Potato pays for some cards.
            u.cardPlants = (PlantsBetween(Cost.CardPlantsPerRing, c.cornPlainReach, c.cornCardReach) +
                            Cost.OuterCardPlants) * c.cornDensity;
            // One rich plant weighs about as much as four plain ones (426 vs 105 points).
            u.cornPoints = u.richPlants * Cost.RichPoints + u.plainPlants * Cost.PlainPoints + u.cardPlants * Cost.CardPoints;

            float screenPixels = (float)Mathf.Max(1, width) * (float)Mathf.Max(1, height);
            // Width and height are floored at 1; scale applies on both axes, so 0.85 renders
            // 0.7225 of the pixels.
            float renderPixels = screenPixels * c.renderScale * c.renderScale;

            // Only 98% of texture memory shrinks with quality: textureQuality 1 gives 614 × (0.02
            // + 0.98 × 0.25) ≈ 163 MB.
            float texturesMB = Cost.TexturesFullMB * ((1f - Cost.TexturesScaledShare) + Cost.TexturesScaledShare * MipShare(c.textureQuality));
            float cornMB = u.cornPoints * Cost.BytesPerCornPoint / 1048576f;
            // 12 bytes per rendered pixel, plus 8 more with SMAA (antiAliasing 2). Each screen
            // pixel adds 8, plus 4 more when rendering below full scale. 1920 × 1080 at scale 1
            // with SMAA comes to about 39.6 + 15.8 = 55.4 MB.
            float targetsMB = renderPixels * (Cost.ScaledBytesPerPixel + (c.antiAliasing == 2 ? Cost.SmaaBytesPerPixel : 0f)) / 1048576f +
                              screenPixels * (Cost.NativeBytesPerPixel + (c.renderScale < 0.999f ? Cost.UpscaleBytesPerPixel : 0f)) / 1048576f;
            float shadowMB = (float)c.ShadowPixels * (float)c.ShadowPixels * Cost.ShadowBytesPerPixel / 1048576f;
            u.graphicsMemoryMB = Cost.MeshesMB + Cost.FixedMB + texturesMB + cornMB + targetsMB + shadowMB;
            u.memoryMB = Cost.RamBaseMB + u.cornPoints * Cost.RamBytesPerCornPoint / 1048576f;

            // A 1920 × 1080 screen at full scale gives a share of 1, and shadowShare is 1 at a
            // 2048 map (shadowSize 2).
            float renderShare = renderPixels / 2073600f;
            float screenShare = screenPixels / 2073600f;
            float shadowShare = (float)c.ShadowPixels * (float)c.ShadowPixels / 4194304f;
            // Per-pixel effects scale with renderShare and anti-aliasing with screenShare. Draw
            // and interior distances scale linearly, so at High's 450 m and 70 m those two terms
            // equal their constants.
            u.gpuMs = Cost.GpuPixelsMs * renderShare
                      + (c.fogQuality > 0 ? Cost.GpuFogWispsMs * renderShare : 0f)
                      + (c.clouds ? Cost.GpuCloudsMs * renderShare : 0f)
                      + Cost.GpuMoonShadowMs * c.moonShadows * renderShare
                      + (c.antiAliasing == 2 ? Cost.GpuSmaaMs : c.antiAliasing == 1 ? Cost.GpuFxaaMs : 0f) * screenShare
                      + Cost.GpuPerMillionCornPointsMs * u.cornPoints / 1000000f
                      + Cost.GpuShadowMapMs * shadowShare
                      + (c.softShadows ? Cost.GpuSoftShadowMs * renderShare : 0f)
                      + Cost.GpuHouseCornShadowPerMetreMs * c.houseCornShadows
                      + Cost.GpuHouseCornDetailPerMetreMs * c.houseCornDetail
                      + (c.grime ? Cost.GpuGrimeMs : 0f)
                      + (c.clutter ? Cost.GpuClutterMs : 0f)
                      + Cost.GpuDrawDistanceMs * c.drawDistance / 450f
                      + Cost.GpuInteriorMs * c.interiorDistance / 70f;

            // Corn chunk cost is measured against High's plant count at density 1, so totals near
            // High's cost about CpuCornChunksMs; rich and plain plants count alike here.
            GraphicsChoices high = GraphicsPresets.Of(GraphicsPreset.High);
            float highPlants = PlantsBetween(Cost.CardPlantsPerRing, high.cornPlainReach, high.cornCardReach) + Cost.OuterCardPlants +
                               PlantsBetween(Cost.WholePlantsPerRing, 0f, high.cornPlainReach);
            // House corn uses whichever of detail and shadows is larger; moon shadows scale up to
            // their maximum of 16.
            u.cpuMs = Cost.CpuBaseMs
                      + Cost.CpuDrawDistanceMs * c.drawDistance / 450f
                      + Cost.CpuCornChunksMs * (u.richPlants + u.plainPlants + u.cardPlants) / Mathf.Max(1f, highPlants)
                      + (c.grime ? Cost.CpuGrimeMs : 0f)
                      + (c.clutter ? Cost.CpuClutterMs : 0f)
                      + Cost.CpuInteriorMs * c.interiorDistance / 70f
                      + Cost.CpuHouseCornPerMetreMs * Mathf.Max(c.houseCornDetail, c.houseCornShadows)
                      + Cost.CpuMoonShadowsMs * c.moonShadows / 16f
                      + Cost.CpuShadowMapMs;
            return u;
        }

        /// <summary>
        /// 0 or below keeps all texture memory, 1 keeps a quarter, and 2 or above keeps a
        /// sixteenth.
        /// </summary>
        public static float MipShare(int textureQuality)
        {
            if (textureQuality <= 0) return 1f;
            if (textureQuality == 1) return 0.25f;
            return 0.0625f;
        }

        /// <summary>
        /// Takes the first Cards entry found in the cleaned name, so longer names must stay ahead
        /// of the names they contain (RTX 5070 TI before RTX 5070). Unknown integrated chips get
        /// 0.05. Unknown discrete cards go by memory, 8192 MB giving 0.8, clamped to 0.15–1.2.
        /// </summary>
        public static float GpuSpeed(PcDescription pc)
        {
            string name = pc.CleanName;
            foreach (var card in Cards)
            {
                if (name.Contains(card.Item1)) return card.Item2;
            }
            if (pc.IsIntegrated) return 0.05f;
            return Mathf.Clamp(pc.graphicsMemoryMB / 10240f, 0.15f, 1.2f);
        }

        /// <summary>
        /// Clock is taken as 3000 MHz when unknown, clamped to 1000–6000, divided by 4200, then
        /// multiplied by a core factor: 3000 MHz with 8 cores gives 0.714 × 0.92 ≈ 0.66.
        /// </summary>
        public static float CpuSpeed(PcDescription pc)
        {
            float clock = Mathf.Clamp(pc.processorMHz > 0 ? pc.processorMHz : 3000, 1000, 6000) / 4200f;
            float cores = pc.processorCount >= 12 ? 1f
                : pc.processorCount >= 8 ? 0.92f
                : pc.processorCount >= 6 ? 0.82f
                : pc.processorCount >= 4 ? 0.68f
                : 0.5f;
            // Names with four or five digits followed by H, HS, HX, U or P raise the clock factor
            // by 1.4 before the 0.15–1.5 clamp.
            if (Regex.IsMatch((pc.processorName ?? "").ToUpperInvariant(), @"\d{4,5}(H|HS|HX|U|P)\b"))
                clock *= 1.4f;
            return Mathf.Clamp(clock * cores, 0.15f, 1.5f);
        }

        /// <summary>
        /// Integrated graphics may use the larger of its reported memory and half of system memory.
        /// </summary>
        public static float GraphicsMemoryLimitMB(PcDescription pc)
        {
            if (!pc.IsIntegrated) return pc.graphicsMemoryMB;
            return Mathf.Max((float)pc.graphicsMemoryMB, pc.systemMemoryMB * 0.5f);
        }

        /// <summary>
        /// A fixed 2500 MB is held back, and integrated graphics also takes its graphics usage from
        /// the same pool; the result never falls below 512 MB.
        /// </summary>
        public static float MemoryLimitMB(PcDescription pc, Usage u)
        {
            return Mathf.Max(512f, pc.systemMemoryMB - Cost.RamForWindowsMB - (pc.IsIntegrated ? u.graphicsMemoryMB : 0f));
        }

        /// <summary>
        /// Bars come in a fixed order: graphics memory, system memory, graphics card, processor.
        /// Limits and speeds are floored before dividing so none can be zero.
        /// </summary>
        public static Bar[] Bars(GraphicsChoices c, PcDescription pc, int width, int height)
        {
            Usage u = For(c, width, height);
            float graphicsLimit = Mathf.Max(256f, GraphicsMemoryLimitMB(pc));
            float memoryLimit = MemoryLimitMB(pc, u);
            float gpuMs = u.gpuMs / Mathf.Max(0.01f, GpuSpeed(pc));
            float cpuMs = u.cpuMs / Mathf.Max(0.05f, CpuSpeed(pc));
            return new[]
            {
                new Bar { label = "Graphics memory", share = u.graphicsMemoryMB / graphicsLimit, words = Texts.F("{0} of {1}", Gb(u.graphicsMemoryMB), Gb(graphicsLimit)) },
                new Bar { label = "System memory", share = u.memoryMB / memoryLimit, words = Texts.F("{0} of {1}", Gb(u.memoryMB), Gb(memoryLimit)) },
                new Bar { label = "Graphics card", share = gpuMs / FrameMs, estimate = true, words = Fps(gpuMs) },
                new Bar { label = "Processor", share = cpuMs / FrameMs, estimate = true, words = Fps(cpuMs) }
            };
        }

        /// <summary>
        /// Invariant culture keeps a point as the decimal separator on every locale.
        /// </summary>
        private static string Gb(float mb)
        {
            return Texts.F("{0} GB", (mb / 1024f).ToString("0.0", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// ms is floored at 0.1 to avoid division by zero; 300 fps or more shows as 300+.
        /// </summary>
        private static string Fps(float ms)
        {
            float fps = 1000f / Mathf.Max(0.1f, ms);
            return Texts.F("about {0} fps", fps >= 300f ? "300+" : Mathf.RoundToInt(fps).ToString());
        }

        /// <summary>Relative speed of known cards; longer names come before the names they contain.</summary>
        private static readonly (string, float)[] Cards =
        {
            ("RTX 5090", 2.4f), ("RTX 5080", 1.8f), ("RTX 5070 TI", 1.5f), ("RTX 5070", 1.2f),
            ("RTX 5060 TI", 0.85f), ("RTX 5060", 0.75f),
            ("RTX 4090", 2f), ("RTX 4080", 1.6f), ("RTX 4070 TI", 1.3f), ("RTX 4070", 1.05f),
            ("RTX 4060 TI", 0.8f), ("RTX 4060", 0.68f), ("RTX 4050", 0.5f),
            ("RTX 3090", 1.12f), ("RTX 3080 TI", 1.1f), ("RTX 3080", 1f), ("RTX 3070 TI", 0.85f),
            ("RTX 3070", 0.8f), ("RTX 3060 TI", 0.7f), ("RTX 3060", 0.55f), ("RTX 3050", 0.38f),
            ("RTX 2080 TI", 0.85f), ("RTX 2080", 0.72f), ("RTX 2070", 0.6f), ("RTX 2060", 0.5f),
            ("GTX 1660", 0.38f), ("GTX 1650", 0.27f), ("GTX 1080 TI", 0.62f), ("GTX 1080", 0.5f),
            ("GTX 1070", 0.42f), ("GTX 1060", 0.3f), ("GTX 1050", 0.17f), ("GTX 9", 0.2f),
            ("ARC A7", 0.6f), ("ARC A5", 0.4f), ("ARC A3", 0.22f), ("ARC B5", 0.6f),
            ("RX 9070", 1.5f), ("RX 7900", 1.7f), ("RX 7800", 1.2f), ("RX 7700", 1f), ("RX 7600", 0.65f),
            ("RX 6950", 1.25f), ("RX 6900", 1.2f), ("RX 6800", 1.05f), ("RX 6750", 0.85f), ("RX 6700", 0.8f),
            ("RX 6650", 0.62f), ("RX 6600", 0.58f), ("RX 6500", 0.25f),
            ("RX 5700", 0.62f), ("RX 5600", 0.5f), ("RX 5500", 0.33f),
            ("RX 590", 0.33f), ("RX 580", 0.3f), ("RX 570", 0.26f),
            ("RADEON 890M", 0.23f), ("RADEON 880M", 0.2f), ("RADEON 780M", 0.18f), ("RADEON 760M", 0.14f),
            ("RADEON 680M", 0.15f), ("RADEON 660M", 0.1f),
            ("IRIS XE", 0.08f), ("ARC GRAPHICS", 0.12f), ("UHD", 0.025f), ("IRIS", 0.05f),
            ("VEGA", 0.07f), ("RADEON GRAPHICS", 0.08f)
        };
    }
}
