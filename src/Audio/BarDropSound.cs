/*
 * Builds a mono 44.1 kHz clip in memory. Samples fills one 2.1-second buffer by adding a scrape
 * and three thuds at fixed start times, then rescales the whole buffer so its loudest sample sits
 * at 0.95. Scrape and Thud both excite two-pole band-pass filters (Band) with noise and add into
 * the shared array, so events that overlap in time sum together. Every random draw comes from one
 * System.Random in a fixed order, so the same seed always yields the same samples.
 */
using UnityEngine;

namespace Husk.Audio
{
    // Synthesized: a crate scrape, then three thuds, each lighter and shorter than the last.
    public static class BarDropSound
    {
        const int Rate = 44100;

        public static AudioClip Make(string name, int seed)
        {
            float[] data = Samples(seed);
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static float[] Samples(int seed)
        {
            var random = new System.Random(seed);
            // CeilToInt(2.1 × 44100) gives 92610 samples; the longest event, the first thud at
            // 0.42 s lasting 1.1 s, ends at 1.52 s, so every event fits.
            int n = Mathf.CeilToInt(2.1f * Rate);
            var data = new float[n];
            // The scrape: body against the crate lid.
            Scrape(data, random, 0f, 0.28f, 0.35f);
            // The bar hits soft ground and bounces into quieter touches.
            Thud(data, random, 0.42f, 1.0f, 1.1f);
            Thud(data, random, 0.62f, 0.45f, 0.7f);
            Thud(data, random, 0.80f, 0.20f, 0.5f);

            float peak = 0f;
            foreach (float v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
            // Scales so the peak becomes 0.95; for example a peak of 1.9 halves every sample. The
            // guard skips a near-silent buffer rather than dividing by almost nothing.
            if (peak > 1e-6f)
            {
                for (int i = 0; i < n; i++) data[i] *= 0.95f / peak;
            }
            return data;
        }

        static void Scrape(float[] data, System.Random random, float start, float length, float gain)
        {
            var bandA = new Band(1800f, 12f);
            var bandB = new Band(3100f, 18f);
            int offset = Mathf.RoundToInt(start * Rate);
            int total = Mathf.RoundToInt(length * Rate);
            // Stops at the end of the buffer, so an event whose start plus length runs past 2.1 s
            // is cut off instead of writing out of range.
            for (int i = 0; i < total && offset + i < data.Length; i++)
            {
                float progress = (float)i / total;
                // Falls in pitch as the bar slides.
                bandA.Tune(1800f - 500f * progress, 12f);
                float nx = (float)(random.NextDouble() * 2.0 - 1.0);
                float grit = 0.6f + 0.4f * (float)random.NextDouble();
                // Rises linearly over the first 8% of the scrape, then falls linearly with
                // progress; at progress 0.04 it is 0.5 × 0.96 = 0.48.
                float envelope = Mathf.Clamp01(progress / 0.08f) * (1f - progress);
                data[offset + i] += (bandA.Step(nx) + 0.5f * bandB.Step(nx)) * grit * envelope * gain;
            }
        }

        static void Thud(float[] data, System.Random random, float start, float weight, float length)
        {
            // Low body, a chest-level thump, and a brief click of gravel.
            var body = new Band(68f + (float)random.NextDouble() * 10f, 3f);
            var chest = new Band(155f + (float)random.NextDouble() * 20f, 4f);
            var gravel = new Band(680f + (float)random.NextDouble() * 80f, 6f);
            int offset = Mathf.RoundToInt(start * Rate);
            int total = Mathf.RoundToInt(length * Rate);
            for (int i = 0; i < total && offset + i < data.Length; i++)
            {
                float t = i / (float)Rate;
                // A 4 ms noise burst, about 176 samples, falling linearly to zero and scaled by 6;
                // after it the three filters only ring out on their own.
                float impact = t < 0.004f ? (float)(random.NextDouble() * 2.0 - 1.0) * (1f - t / 0.004f) * 6f : 0f;
                float grit = (float)(random.NextDouble() * 2.0 - 1.0) * Mathf.Exp(-t * 90f) * 0.20f;
                // Each band decays at its own rate: the body lasts longest at exp(-3.5t), the
                // chest at exp(-6t), and the gravel click fades fastest at exp(-28t).
                float sample = body.Step(impact) * Mathf.Exp(-t * 3.5f) * 1.6f +
                               chest.Step(impact) * Mathf.Exp(-t * 6f) +
                               gravel.Step(impact) * Mathf.Exp(-t * 28f) * 0.5f;
                // Soft saturation bounds each thud to (-1, 1) before mixing, so the weight-1.0
                // thud is squashed more than the lighter ones.
                data[offset + i] += Soft((sample + grit) * weight);
            }
        }

        static float Soft(float x)
        {
            // Computes tanh(x) as (e^2x − 1)/(e^2x + 1); the clamp keeps Exp from overflowing, and
            // tanh(±10) already rounds to ±1 in float.
            float e = Mathf.Exp(2f * Mathf.Clamp(x, -10f, 10f));
            return (e - 1f) / (e + 1f);
        }

        /// <summary>
        /// Band-pass biquad with unity gain at its centre (b1 = 0, b2 = −b0). The filter history
        /// (x1, x2, y1, y2) survives Tune, so retuning every sample glides without restarting.
        /// </summary>
        sealed class Band
        {
            float b0, a1, a2, y1, y2, x1, x2;

            public Band(float hz, float q) { Tune(hz, q); }

            public void Tune(float hz, float q)
            {
                float w = 2f * Mathf.PI * hz / Rate;
                float alpha = Mathf.Sin(w) / (2f * q);
                float norm = 1f + alpha;
                b0 = alpha / norm;
                a1 = -2f * Mathf.Cos(w) / norm;
                a2 = (1f - alpha) / norm;
            }

            public float Step(float x)
            {
                // Direct form I: the b2 term is written as −b0·x2 because b2 equals −b0.
                float y = b0 * x - b0 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x;
                y2 = y1; y1 = y;
                return y;
            }
        }
    }
}
