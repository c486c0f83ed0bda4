/*
 * Synthesizes every sound here into mono AudioClips at load time, one sample at a time, from
 * seeded System.Random noise, sine partials and exponential envelopes. Noise is darkened with
 * one-pole filters written as Lerp(newSample, previous, k), or brightened by subtracting the
 * previous sample. Each public method fills a float array and passes it to Make, which wraps it in
 * a clip. Click, Thud and Slam are presets of Step. Loops are made seamless in three ways: fading
 * both ends to silence, cross-fading extra material onto the start, or Soften. Passing the same
 * seed repeats the same noise sequence.
 */
using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// Sounds synthesized in memory at load time instead of shipped as recordings.
    /// </summary>
    public static class ProceduralAudio
    {
        /// <summary>
        /// Used both to turn seconds into sample counts and as the clip frequency in Make, so
        /// sample i always sits at time i / Rate.
        /// </summary>
        private const int Rate = 44100;

        /// <summary>One footstep — a soft thump and a gasp of static through it, so no two land the same.</summary>
        public static AudioClip Step(string name, float seconds, float dullness, float thump, float thumpHz, float gain, int seed)
        {
            // Rounds up, so 0.035 s gives ceil(1543.5) = 1544 samples.
            int count = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            float smooth = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // The decay is scaled by the clip's own length, so every step ends at e^-6, about
                // 0.0025 of its start, whatever its duration.
                float life = Mathf.Exp(-t * 6f / seconds);
                // A 4 ms linear attack, about 176 samples, so the first sample starts at zero
                // instead of a jump.
                float ramp = Mathf.Clamp01(t / 0.004f);

                float noise = (float)(random.NextDouble() * 2.0 - 1.0);
                // One-pole low-pass: the new value is noise·(1 − dullness) + smooth·dullness. A
                // dullness near 1 keeps mostly the old value and gives a darker, quieter noise.
                smooth = Mathf.Lerp(noise, smooth, dullness);
                // The thump's decay rate of 28 per second is fixed and does not depend on seconds,
                // so long steps keep only a short tonal knock at their start.
                float body = Mathf.Sin(Mathf.PI * 2f * thumpHz * t) * Mathf.Exp(-t * 28f) * thump;
                // The factor 1 + 3·dullness makes up for the level lost to smoothing. For example,
                // dullness 0.985 gives ×3.955, while 0.15 gives only ×1.45. The clamp keeps the
                // sum inside [-1, 1].
                data[i] = Mathf.Clamp((smooth * (1f + dullness * 3f) + body) * life * ramp * gain, -1f, 1f);
            }

            return Make(name, data);
        }

        /// <summary>
        /// A 35 ms step with light smoothing and a 900 Hz body, so it comes out short and bright.
        /// </summary>
        public static AudioClip Click(string name, int seed) =>
            Step(name, 0.035f, 0.15f, 0.25f, 900f, 0.8f, seed);

        /// <summary>A wheel sliding over flint, and the spark held for a frame — the Zippo, from nothing.</summary>
        public static AudioClip ZippoFlick(string name, int seed)
        {
            // 0.16 s, which is 7056 samples.
            int count = Mathf.CeilToInt(0.16f * Rate);
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            float smooth = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // Two fixed high partials at 3150 and 4870 Hz, decaying with an 18 ms time
                // constant.
                float wheel = (Mathf.Sin(2f * Mathf.PI * 3150f * t) * 0.6f + Mathf.Sin(2f * Mathf.PI * 4870f * t) * 0.4f)
                    * Mathf.Exp(-t / 0.018f);
                float v = (float)(random.NextDouble() * 2.0 - 1.0);
                // Here smooth holds the previous raw sample, not a filtered one. The difference v
                // − 0.85·previous tilts the noise toward high frequencies.
                float gasp = v - smooth * 0.85f;
                smooth = v;
                float spark = t - 0.030f;
                // The spark begins 30 ms in and has a 4 ms ramp and a 25 ms decay. Before 30 ms it
                // is zero.
                float sparkEnv = spark > 0 ? Mathf.Exp(-spark / 0.025f) * Mathf.Clamp01(spark / 0.004f) : 0f;
                // No clamp is needed: the wheel peaks at 0.35 and the spark at 1.85·0.22 ≈ 0.41,
                // so the sum stays under 1.
                data[i] = wheel * 0.35f + gasp * sparkEnv * 0.22f;
            }
            return Make(name, data);
        }

        public static AudioClip Creak(string name, int seed)
        {
            float seconds = 0.55f;
            int count = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[count];
            // Only one random draw is made. It picks the Perlin row, so the seed decides just the
            // shape of the pitch wobble.
            float noiseSeed = (float)new System.Random(seed).NextDouble() * 10f;
            float phase = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // Pitch glides from 310 to 190 Hz over the clip, with about ±80 Hz of Perlin
                // wobble at a rate of 40 noise units per second.
                float hz = Mathf.Lerp(310f, 190f, t / seconds) + (Mathf.PerlinNoise(noiseSeed, t * 40f) - 0.5f) * 160f;
                // Phase is accumulated sample by sample. Computing sin(2π·hz·t) directly would
                // jump whenever hz changes.
                phase += Mathf.PI * 2f * hz / Rate;
                float bow = Mathf.Sin(Mathf.PI * t / seconds);
                // Multiplying by 3 before the clamp squares off the sine, adding harmonics for a
                // rasp. The peak output is 0.12.
                data[i] = Mathf.Clamp(Mathf.Sin(phase) * 3f, -1f, 1f) * bow * 0.12f;
            }
            return Make(name, data);
        }

        /// <summary>One breath — an inhale and a longer exhale over 2.2 seconds, loopable by its own length.</summary>
        public static AudioClip BreathLoop(string name, int seed)
        {
            float seconds = 2.2f;
            int count = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            float low = 0f, high = 0f;
            for (int i = 0; i < count; i++)
            {
                // u runs from 0 to 1 across the clip's 97020 samples.
                float u = i / (float)Rate / seconds;
                float noise = (float)(random.NextDouble() * 2.0 - 1.0);
                // The first 40% is the inhale and the rest is the exhale.
                bool inSwell = u < 0.4f;
                float h = inSwell ? 0.93f : 0.965f;
                low = Mathf.Lerp(noise, low, h);
                // Two one-pole filters in series. The exhale uses a heavier coefficient, 0.965, so
                // it sounds darker than the inhale at 0.93.
                high = Mathf.Lerp(low, high, h);
                // The inhale swell runs 0 → 1 over u 0–0.4. The exhale waits until u = 0.46 and is
                // clamped at 1 from u = 0.96. A sin² envelope of these is zero at each edge, so
                // the clip starts and ends silent and loops without a click.
                float swell = inSwell ? u / 0.4f : Mathf.Clamp01((u - 0.46f) / 0.5f);
                float env = Mathf.Pow(Mathf.Sin(Mathf.PI * swell), 2f);
                // The larger exhale gain of 13, against 7, makes up for its heavier filtering.
                data[i] = Mathf.Clamp(high * env * (inSwell ? 7f : 13f), -1f, 1f);
            }
            return Make(name, data);
        }

        public static AudioClip FlameLoop(string name, int seed)
        {
            int count = Mathf.CeilToInt(20f * Rate);
            // A 3 s tail, 132300 samples, is generated past the 20 s loop and used only for the
            // cross-fade.
            int cross = Mathf.CeilToInt(3f * Rate);
            float[] raw = new float[count + cross];
            System.Random random = new System.Random(seed);
            float lowA = 0f, lowB = 0f;
            for (int i = 0; i < raw.Length; i++)
            {
                // lowA is the audible roar. lowB is a very slow wander; scaled by 110 and clamped
                // to ±1.5, it moves the level between 0.7× and 1.3×.
                lowA = Mathf.Lerp((float)(random.NextDouble() * 2.0 - 1.0), lowA, 0.97f);
                lowB = Mathf.Lerp((float)(random.NextDouble() * 2.0 - 1.0), lowB, 0.9995f);
                raw[i] = lowA * 2.5f * (1f + Mathf.Clamp(lowB * 110f, -1.5f, 1.5f) * 0.2f);
            }
            float[] data = new float[count];
            for (int i = 0; i < count; i++)
            {
                float v = raw[i];
                // Over the first 3 s, the material that follows the end (raw[count + i]) fades out
                // with a cosine while the start fades in with a sine, an equal-power blend. At i =
                // 0 the sample is almost exactly raw[count], which directly continues raw[count −
                // 1], the last sample. The wrap is therefore continuous.
                if (i < cross)
                {
                    float f = (i + 0.5f) / cross;
                    v = raw[count + i] * Mathf.Cos(f * Mathf.PI * 0.5f) + raw[i] * Mathf.Sin(f * Mathf.PI * 0.5f);
                }
                data[i] = Mathf.Clamp(v, -1f, 1f);
            }
            return Make(name, data);
        }

        public static AudioClip FlamePop(string name, int seed)
        {
            // 0.09 s, which is 3969 samples.
            int count = Mathf.CeilToInt(0.09f * Rate);
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            float smooth = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(random.NextDouble() * 2.0 - 1.0);
                // Subtracting 0.6 of the previous raw sample brightens the noise into a pop.
                float v = noise - smooth * 0.6f;
                smooth = noise;
                // A 0.8 ms attack and a 12 ms decay. By the end the envelope is about e^-7.5 ≈
                // 0.0006.
                float env = Mathf.Exp(-t / 0.012f) * Mathf.Clamp01(t / 0.0008f);
                data[i] = Mathf.Clamp(v * env * 0.5f, -1f, 1f);
            }
            // Forces the clip to end on exact silence.
            data[count - 1] = 0f;
            return Make(name, data);
        }

        /// <summary>
        /// Rustling — differentiated noise under a slow swell that grows louder toward the end, with rare
        /// noisy bursts, faded in and out so nothing lands with a click.
        /// </summary>
        public static AudioClip Rustle(string name, float seconds, int seed)
        {
            int count = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            // The first draw sets the Perlin row. The same random stream then supplies the noise,
            // so the seed decides both.
            float noiseSeed = (float)random.NextDouble() * 10f;
            float low = 0f, prev = 0f;
            float voice = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(random.NextDouble() * 2.0 - 1.0);
                // The noise is low-passed and then differenced against its previous filtered
                // value. This removes the lowest frequencies as well as the highest.
                low = Mathf.Lerp(noise, low, 0.6f);
                float pink = low - prev;
                prev = low;
                // Raising Perlin noise to the power 2.5 keeps the swell mostly quiet, with
                // occasional peaks up to about 2.2.
                float swell = Mathf.Pow(Mathf.PerlinNoise(noiseSeed, t * 9f), 2.5f) * 2.2f;
                // Level rises linearly from 0.35 to 1 across the clip.
                float late = Mathf.Lerp(0.35f, 1f, t / seconds);
                // A rare burst of raw noise that decays away.
                if (random.NextDouble() < 0.00018)
                    voice = 1f;
                // Each sample has a 0.00018 chance of a burst, about 8 per second on average. A
                // factor of 0.992 per sample fades each burst with a time constant of about 125
                // samples, roughly 3 ms.
                voice *= 0.992f;
                // A linear 40 ms fade, 1764 samples, at both ends. Sample 882 sits at 0.5, and the
                // last sample is exactly 0.
                float env = Mathf.Clamp01(Mathf.Min(i, count - 1 - i) / (Rate * 0.04f));
                data[i] = Mathf.Clamp((pink * swell * late * 1.6f + noise * voice * 0.5f) * env, -1f, 1f);
            }
            return Make(name, data);
        }

        public static AudioClip RadioStaticLoop(string name, int seed)
        {
            int count = Mathf.CeilToInt(3f * Rate);                  // 3 seconds
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            float low = 0f;
            float clickLevel = 0f;
            float clickSign = 1f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // A light one-pole filter, so the hiss stays bright.
                low = Mathf.Lerp((float)(random.NextDouble() * 2.0 - 1.0), low, 0.45f);
                // Slow swell — the signal coming and going behind the hiss.
                float swell = 0.75f + 0.25f * Mathf.Sin(4f * Mathf.PI * t / 3f * 3f);
                // A faint 60 Hz hum under the hiss.
                float carrier = Mathf.Sin(2f * Mathf.PI * 60f * t) * 0.06f;
                // The odd click, with a random sign.
                if (random.NextDouble() < 0.0004)
                { clickLevel = 1f; clickSign = random.NextDouble() < 0.5 ? -1f : 1f; }
                clickLevel *= 0.985f;
                // Each click sample is scaled by a fresh random value, so a click sounds like a
                // short noisy tick rather than a pure step. Clicks start with probability 0.0004
                // per sample, about 18 per second on average.
                data[i] = Mathf.Clamp(low * 0.55f * swell + carrier + clickSign * clickLevel * 0.45f * (float)random.NextDouble(), -1f, 1f);
            }
            // Blends the end of the loop toward its start.
            Soften(data);
            return Make(name, data);
        }

        public static AudioClip Sizzle(string name, int seed)
        {
            float seconds = 0.7f;
            int count = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            float smooth = 0f;
            float crackle = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(random.NextDouble() * 2.0 - 1.0);
                // Medium low-pass for the hiss body.
                smooth = Mathf.Lerp(noise, smooth, 0.55f);
                // Crackle starts with a 0.004 chance per sample, about 176 times a second. Each
                // start resets to full level, and the level decays by 0.985 per sample.
                if (random.NextDouble() < 0.004) crackle = 1f;
                crackle *= 0.985f;
                // A 10 ms attack, then e^-5t, which leaves about 0.03 at 0.7 s.
                float env = Mathf.Exp(-t * 5f) * Mathf.Clamp01(t / 0.01f);
                data[i] = Mathf.Clamp((smooth * 0.9f + noise * crackle * 0.8f) * env * 0.7f, -1f, 1f);
            }
            return Make(name, data);
        }

        /// <summary>
        /// A 0.9 s step, almost all smoothed rumble (dullness 0.985), with a 46 Hz body.
        /// </summary>
        public static AudioClip Thud(string name, int seed) =>
            Step(name, 0.9f, 0.985f, 1.6f, 46f, 0.9f, seed);

        /// <summary>
        /// Needs no seed: it is pure sines and gives the same samples on every call.
        /// </summary>
        public static AudioClip DroneLoop(string name)
        {
            int count = Mathf.CeilToInt(8f * Rate);
            float[] data = new float[count];
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                float a = Mathf.Sin(2f * Mathf.PI * 55f * t);
                // 55 and 55.25 Hz beat at 0.25 Hz, so the level pulses every 4 s.
                float b = Mathf.Sin(2f * Mathf.PI * 55.25f * t);
                // 82.5 Hz is 1.5 × 55, a fifth above.
                float fifth = Mathf.Sin(2f * Mathf.PI * 82.5f * t) * 0.35f;
                // One full swell cycle per 8 s. The tones also complete whole cycles in 8 s (440,
                // 442 and 660), so the loop joins cleanly.
                float swell = 0.75f + 0.25f * Mathf.Sin(2f * Mathf.PI * 0.125f * t);
                // The peak is (1 + 1 + 0.35) · 0.28 ≈ 0.66, so no clamp is needed.
                data[i] = (a + b + fifth) * 0.28f * swell;
            }
            return Make(name, data);
        }

        public static AudioClip RoomToneLoop(string name, int seed)
        {
            int count = Mathf.CeilToInt(6f * Rate);
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            float low = 0f;
            for (int i = 0; i < count; i++)
            {
                // A very heavy filter (0.995) that leaves only a low rumble. The ×9 gain below
                // restores its level.
                low = Mathf.Lerp((float)(random.NextDouble() * 2.0 - 1.0), low, 0.995f);
                // 0.2 s fades, 8820 samples, at both ends, so the loop passes through silence at
                // its seam.
                float env = Mathf.Clamp01(Mathf.Min(i, count - 1 - i) / (Rate * 0.2f));
                data[i] = Mathf.Clamp(low * 9f * env, -1f, 1f);
            }
            return Make(name, data);
        }

        public static AudioClip Knocks(string name, int knocks, int seed)
        {
            float spacing = 0.32f;
            // Each knock has a 0.32 s slot plus 0.3 s of room for the last tail. For example, 3
            // knocks give 1.26 s, 55566 samples. Zero knocks give 0.3 s of silence.
            int count = Mathf.CeilToInt((knocks * spacing + 0.3f) * Rate);
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            for (int k = 0; k < knocks; k++)
            {
                int start = Mathf.RoundToInt(k * spacing * Rate);
                // Each knock gets its own pitch between 150 and 180 Hz.
                float hz = 150f + (float)random.NextDouble() * 30f;
                // Each knock is written for up to 0.25 s and stops at the array end. The 0.32 s
                // spacing keeps knocks from overlapping.
                for (int i = 0; i < Rate * 0.25f && start + i < count; i++)
                {
                    float t = i / (float)Rate;
                    float body = Mathf.Sin(Mathf.PI * 2f * hz * t) * Mathf.Exp(-t * 34f);
                    // A noise smack that is gone within a few milliseconds, on top of the slower
                    // 34-per-second body.
                    float smack = (float)(random.NextDouble() * 2.0 - 1.0) * Mathf.Exp(-t * 220f) * 0.5f;
                    data[start + i] += (body + smack) * 0.8f;
                }
            }
            return Make(name, data);
        }

        /// <summary>
        /// Like Thud, but shorter and slightly higher, at 62 Hz, and at full gain.
        /// </summary>
        public static AudioClip Slam(string name, int seed) =>
            Step(name, 0.7f, 0.97f, 1.8f, 62f, 1f, seed);

        public static AudioClip Rattle(string name, int seed)
        {
            int count = Mathf.CeilToInt(0.5f * Rate);
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            // Four taps in 0.5 s. The closest pair, at 0.2 and 0.27, is still 70 ms apart, more
            // than the 60 ms each tap lasts.
            float[] onsets = { 0f, 0.09f, 0.2f, 0.27f };
            foreach (float onset in onsets)
            {
                int start = Mathf.RoundToInt(onset * Rate);
                for (int i = 0; i < Rate * 0.06f && start + i < count; i++)
                {
                    float t = i / (float)Rate;
                    // Noise plus a 700 Hz tone, decaying at 90 per second.
                    float smack = (float)(random.NextDouble() * 2.0 - 1.0) * 0.5f + Mathf.Sin(2f * Mathf.PI * 700f * t) * 0.4f;
                    data[start + i] += smack * Mathf.Exp(-t * 90f) * 0.7f;
                }
            }
            return Make(name, data);
        }

        public static AudioClip PhoneRing(string name)
        {
            int count = Mathf.CeilToInt(3.2f * Rate);
            float[] data = new float[count];
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // Two 1.1 s rings, at 0–1.1 s and 1.7–2.8 s. Samples outside them stay at the
                // array's initial zero.
                bool onBurst = t < 1.1f || (t > 1.7f && t < 2.8f);
                if (!onBurst) continue;
                // Time within the current ring, so both rings share one envelope.
                float local = t < 1.1f ? t : t - 1.7f;
                // Switches between full and 0.35 level at 22 Hz, which gives the trill.
                float chop = Mathf.Sin(2f * Mathf.PI * 22f * t) > 0 ? 1f : 0.35f;
                float bell = Mathf.Sin(2f * Mathf.PI * 1380f * t) * 0.5f
                    + Mathf.Sin(2f * Mathf.PI * 1710f * t) * 0.35f
                    + Mathf.Sin(2f * Mathf.PI * 2760f * t) * 0.12f;
                // A 10 ms attack and a fade over the last 0.25 s of each ring, starting at local
                // time 0.85.
                float env = Mathf.Clamp01(local / 0.01f) * Mathf.Clamp01((1.1f - local) / 0.25f);
                data[i] = bell * chop * env * 0.5f;
            }
            return Make(name, data);
        }

        public static AudioClip RadioStatic(string name, int seed)
        {
            float seconds = 4.5f;
            int count = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            float low = 0f;
            float carrier = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                low = Mathf.Lerp((float)(random.NextDouble() * 2.0 - 1.0), low, 0.4f);
                // Fixed Perlin rows, 3.3 and 9.1, make the carrier's wander and the gating the
                // same on every call. Only the hiss depends on the seed.
                float hz = 900f + Mathf.PerlinNoise(3.3f, t * 1.7f) * 1400f;
                // The carrier's frequency roams between 900 and 2300 Hz. Its phase is accumulated
                // so the tone stays continuous.
                carrier += Mathf.PI * 2f * hz / Rate;
                // The hiss plays at full level only where the noise exceeds 0.62, and at 0.45
                // otherwise.
                float gate = Mathf.PerlinNoise(9.1f, t * 14f) > 0.62f ? 1f : 0.45f;
                // A 50 ms fade-in and a 0.6 s fade-out.
                float env = Mathf.Clamp01(t / 0.05f) * Mathf.Clamp01((seconds - t) / 0.6f);
                data[i] = Mathf.Clamp((low * 0.5f * gate + Mathf.Sin(carrier) * 0.07f) * env, -1f, 1f);
            }
            return Make(name, data);
        }

        public static AudioClip MusicBox(string name)
        {
            float[] notes = { 1047f, 880f, 1047f, 1175f, 1047f, 880f, 784f, 880f, 698f };
            float[] onsets = { 0f, 0.55f, 1.1f, 1.65f, 2.2f, 2.75f, 3.3f, 4.1f, 4.9f };
            int count = Mathf.CeilToInt(7f * Rate);
            float[] data = new float[count];
            for (int n = 0; n < notes.Length; n++)
            {
                int start = Mathf.RoundToInt(onsets[n] * Rate);
                // Notes 2, 5 and 8 are played 1.5% flat.
                float hz = notes[n] * (n % 3 == 2 ? 0.985f : 1f);
                // Each note rings for up to 2 s and is added onto the others, so tails overlap.
                // The last note starts at 4.9 s and still fits within the 7 s clip.
                for (int i = 0; start + i < count && i < Rate * 2f; i++)
                {
                    float t = i / (float)Rate;
                    // The fundamental plus its third harmonic at 0.2, decaying at 3.2 per second.
                    float body = (Mathf.Sin(2f * Mathf.PI * hz * t) + Mathf.Sin(2f * Mathf.PI * hz * 3f * t) * 0.2f)
                        * Mathf.Exp(-t * 3.2f);
                    data[start + i] += body * 0.22f;
                }
            }
            return Make(name, data);
        }

        /// <summary>A sudden low, dissonant chord under a short burst of noise, dying away over two seconds.</summary>
        public static AudioClip Stinger(string name, int seed)
        {
            int count = Mathf.CeilToInt(2.2f * Rate);
            float[] data = new float[count];
            System.Random random = new System.Random(seed);
            float[] pad = { 73f, 77.5f, 110f, 233f, 247f };          // a low, dissonant cluster
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                float drone = 0f;
                foreach (float hz in pad)
                    drone += Mathf.Sin(2f * Mathf.PI * hz * t);
                float noise = (float)(random.NextDouble() * 2.0 - 1.0);
                // A 4 ms attack, then e^-2.2t, which leaves about 0.008 at 2.2 s.
                float env = Mathf.Exp(-t * 2.2f) * Mathf.Clamp01(t / 0.004f);
                // The noise burst has its own faster decay, at 14 per second, on top of the shared
                // envelope.
                data[i] = Mathf.Clamp((drone * 0.2f + noise * Mathf.Exp(-t * 14f) * 0.6f) * env, -1f, 1f);
            }
            return Make(name, data);
        }

        /// <summary>A record's surface noise and crackle, looping over whole revolutions.</summary>
        public static AudioClip RecordCrackleLoop(string name, int seed)
        {
            // At 78 rpm one turn is 60/78 s, about 0.769 s. Ten turns give round(339230.8) =
            // 339231 samples.
            int count = Mathf.RoundToInt(Rate * 60f / 78f * 10f);
            float[] data = new float[count];                         // exactly ten revolutions, so the loop is seamless
            System.Random random = new System.Random(seed);
            float low = 0f, clickLevel = 0f, clickSign = 1f;
            // Samples per turn, rounded to 33923.
            int groove = Mathf.RoundToInt(Rate * 60f / 78f);
            for (int i = 0; i < count; i++)
            {
                low = Mathf.Lerp((float)(random.NextDouble() * 2.0 - 1.0), low, 0.8f);
                double roll = random.NextDouble();
                // Each sample has a 0.0006 chance, about 26 per second, of a medium click at
                // 0.35–0.65. It has a 0.00003 chance, about 1.3 per second, of a full-level pop.
                if (roll < 0.0006) { clickLevel = 0.35f + 0.3f * (float)random.NextDouble(); clickSign = random.NextDouble() < 0.5 ? -1f : 1f; }
                else if (roll > 0.99997) { clickLevel = 1f; clickSign = random.NextDouble() < 0.5 ? -1f : 1f; }    // a rare loud pop
                // A fixed positive tick 40 samples into each turn.
                if (i % groove == 40) { clickLevel = 0.55f; clickSign = 1f; }    // the groove itself, once a turn
                // 0.93 per sample fades a click within a few dozen samples.
                clickLevel *= 0.93f;
                // Clicks are scaled by a fresh random value of 0.4–1.0 on each sample.
                data[i] = Mathf.Clamp(low * 0.25f + clickSign * clickLevel * (float)(random.NextDouble() * 0.6 + 0.4), -1f, 1f);
            }
            // Blends the end toward the start, as in RadioStaticLoop.
            Soften(data);
            return Make(name, data);
        }

        /// <summary>A short cross-fade where the loop's end meets its start, so the loop point doesn't click.</summary>
        private static void Soften(float[] data)
        {
            // Needs data to hold at least 882 samples, or the index goes negative.
            int length = 882;                                        // 20 milliseconds
            for (int i = 0; i < length; i++)
            {
                float mix = i / (float)length;
                // Each of the last 882 samples is blended toward the sample at the same offset
                // from the start. The weight rises linearly from 0 to 881/882, so the tail turns
                // step by step into a copy of the opening 20 ms.
                data[data.Length - length + i] = Mathf.Lerp(data[data.Length - length + i], data[i], mix);
            }
        }

        private static AudioClip Make(string name, float[] data)
        {
            // One channel at Rate, not streamed. SetData then writes the whole array from offset
            // 0.
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
