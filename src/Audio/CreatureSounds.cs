using UnityEngine;

namespace Husk.Audio
{
    // A few seconds of a creature, made in code.
    public static class CreatureSounds
    {
        /// <summary>
        /// Every clip is made at this rate, and every frequency below is turned into a per-sample
        /// step with it. Changing it moves all resonator tunings and clip lengths together.
        /// </summary>
        private const int Rate = 44100;

        // The red crawler: a low, falling croak in two or three phrases, with an
        // inharmonic second tone and a wet scrape underneath.
        public static AudioClip Croak(string name, int seed)
        {
            return Make(name, CroakSamples(seed));
        }

        /// <summary>
        /// The same seed always gives the same samples, because every random value comes from one
        /// generator drawn in a fixed order. Adding or reordering a draw changes everything after
        /// it. This is plain arithmetic, which is what lets MadeInTheBackground run it on a worker
        /// thread.
        /// </summary>
        public static float[] CroakSamples(int seed)
        {
            System.Random random = new System.Random(seed);
            float length = 0.9f + (float)random.NextDouble() * 0.7f;      // a second or so
            int phrases = 2 + random.Next(2);                             // two or three
            float base0 = 34f + (float)random.NextDouble() * 16f;         // down in the floor
            float fall = 0.7f + (float)random.NextDouble() * 0.15f;       // most of the way, not all

            // For example, a 1.2 s croak is 52920 frames.
            int frames = Mathf.CeilToInt(length * Rate);
            float[] data = new float[frames];

            // Each resonator keeps state between calls, so each is fed exactly once per frame, in
            // sample order.
            Resonator cavity = new Resonator(190f + (float)random.NextDouble() * 60f, 5f);
            Resonator cavityWall = new Resonator(520f + (float)random.NextDouble() * 140f, 7f);
            Resonator keel = new Resonator(1250f, 9f);
            Resonator hiss = new Resonator(140f, 2f);

            double phase = 0;
            double harmonicPhase = 0;
            for (int i = 0; i < frames; i++)
            {
                float time = (float)i / Rate;
                float fill = time / length;

                // The pitch falls over the whole sound, with a slow wobble on top.
                float pitch = base0 * Mathf.Lerp(1f, fall, fill * fill) * (1f + 0.04f * Mathf.Sin(33.300884f * time));

                // Phase counts cycles. Only its fractional part is used, so it is never wrapped
                // back.
                phase += pitch / Rate;
                harmonicPhase += pitch * 1.414f / Rate;   // never harmonic to the fundamental

                // A sharp decaying tick per cycle, and a weaker one from the second tone.
                float pulse = Mathf.Exp(-(float)(phase - System.Math.Floor(phase)) * 9f);
                float harmonic = Mathf.Exp(-(float)(harmonicPhase - System.Math.Floor(harmonicPhase)) * 12f);

                // The phrases: each one swells and dies away, never quite evenly.
                float breath = Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Repeat(fill * phrases, 1f)), 0.7f);
                // Redrawn every sample (0.875 to 1.125), so this roughens the drive rather than
                // setting a level per phrase.
                float jitter = 1f + 0.25f * (float)(random.NextDouble() - 0.5);
                // Breath reaches zero at every phrase boundary, so both the voice and the scrape
                // fall silent between phrases. With three phrases in 1.2 s, each lasts 0.4 s.
                float drive = (pulse + 0.35f * harmonic) * breath * jitter;

                // The keel's drive grows from 0.2 to 0.5 of the pulse over the sound, so the end
                // is brighter than the start.
                float voice = cavity.Step(drive) * 0.9f + cavityWall.Step(drive) * 0.6f +
                              keel.Step(drive * (0.2f + 0.3f * fill)) * 0.5f;

                // The scrape under it: filtered noise, swelling with the phrases.
                float wet = (float)(random.NextDouble() * 2.0 - 1.0);
                float scrape = hiss.Step(wet) * (0.5f + 0.5f * Mathf.Sin(106.814156f * time)) * 0.35f * breath;

                // A 30 ms fade in and a 120 ms fade out. The first sample is exactly zero and the
                // last is near zero, so the clip starts and ends without a click.
                float envelope = Mathf.Clamp01(time / 0.03f) * Mathf.Clamp01((length - time) / 0.12f);

                // Tanh bounds each sample inside -1..1 before normalising. The 2.2 gain decides
                // how hard the peaks are squashed.
                data[i] = Tanh((voice + scrape) * 2.2f) * envelope;
            }

            // Whatever level a seed happens to produce, the loudest sample ends up at 0.9.
            Normalise(data, 0.9f);
            return data;
        }

        // The screeching snake: a high scream that rises quickly, holds, and sags a
        // little at the end, with a lower buzz under it.
        public static AudioClip Screech(string name, int seed)
        {
            return Make(name, ScreechSamples(seed));
        }

        public static float[] ScreechSamples(int seed)
        {
            System.Random random = new System.Random(seed);
            float length = 1.3f + (float)random.NextDouble() * 0.4f;
            // The scream starts at 700 to 950 Hz and peaks at 1.6 to 2.0 times that.
            float pitch = 700f + (float)random.NextDouble() * 250f;
            float peak = pitch * (1.6f + (float)random.NextDouble() * 0.4f);

            int frames = Mathf.CeilToInt(length * Rate);
            float[] data = new float[frames];

            Resonator band = new Resonator(2600f, 4f);
            Resonator lift = new Resonator(1100f, 3f);
            Resonator under = new Resonator(260f, 3f);

            double phase = 0;
            double interval = 0;
            for (int i = 0; i < frames; i++)
            {
                float time = (float)i / Rate;
                float fill = time / length;

                // Rises over the first quarter, then sags towards the end.
                float step = fill < 0.25f ? Mathf.SmoothStep(0f, 1f, fill / 0.25f) : 1f - 0.35f * Mathf.Pow(Mathf.Max(0f, fill - 0.7f) / 0.3f, 2f);
                // For example, starting at 800 with a peak of 1440: the pitch reaches 1440 at a
                // quarter of the length and holds there until 0.7. It then sags to 0.65 of the
                // rise, ending at 1216.
                float f = Mathf.Lerp(pitch, peak, step) * (1f + 0.03f * Mathf.Sin(47.12389f * time));

                phase += f / Rate;
                // This runs at 1/2.7 of the scream's frequency, so it follows the same rise and
                // sag.
                interval += (f / 2.7f) / Rate;                    // a lower tone under the scream

                float saw = (float)(2.0 * (phase - System.Math.Floor(phase)) - 1.0);
                float square = (float)(2.0 * (interval - System.Math.Floor(interval)) - 1.0);
                float noise = (float)(random.NextDouble() * 2.0 - 1.0);

                // The scream is chopped between two levels, fast.
                float weeping = 0.6f + 0.4f * Mathf.Sign(Mathf.Sin(439.823f * time));
                // Mathf.Sign gives 1 or -1, so weeping is either 1.0 or 0.2. Only the upper two
                // bands are chopped; the under tone is not.
                float buzz = (band.Step(saw + noise * 0.5f) * 0.8f +
                              lift.Step(saw) * 0.5f) * weeping +
                             under.Step(square) * 0.45f;

                // A 20 ms attack and a 250 ms release.
                float envelope = Mathf.Clamp01(time / 0.02f) * Mathf.Clamp01((length - time) / 0.25f);

                data[i] = Tanh(buzz * 1.8f) * envelope;
            }

            Normalise(data, 0.9f);
            return data;
        }

        private static float Tanh(float x)
        {
            // The clamp keeps Exp finite. Unclamped, a large x would give infinity over infinity,
            // which is NaN. At 10 the result already rounds to 1.
            float e = Mathf.Exp(2f * Mathf.Clamp(x, -10f, 10f));
            return (e - 1f) / (e + 1f);
        }

        /// <summary>
        /// Scales in place. Data that is silent or nearly so (peak below 1e-6) is left untouched
        /// instead of being divided by almost nothing.
        /// </summary>
        private static void Normalise(float[] data, float peak)
        {
            float max = 0f;
            foreach (float sample in data) max = Mathf.Max(max, Mathf.Abs(sample));
            if (max < 1e-6f) return;
            float k = peak / max;
            for (int i = 0; i < data.Length; i++) data[i] *= k;
        }

        /// <summary>
        /// A mono clip, not streamed. AudioClip is Unity API, so this runs on the main thread.
        /// </summary>
        private static AudioClip Make(string name, float[] data)
        {
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Two-pole resonator (bandpass form).
        private sealed class Resonator
        {
            /// <summary>
            /// The numerator is b0·(x − x2), a bandpass whose peak gain at hz is 1. A higher q
            /// gives a narrower band.
            /// </summary>
            private readonly float b0, a1, a2;
            private float y1, y2, x1, x2;

            public Resonator(float hz, float q)
            {
                // hz must stay below half of Rate. For example, 2600 Hz gives w ≈ 0.370 rad, and
                // with q = 4, alpha ≈ 0.045.
                float w = 2f * Mathf.PI * hz / Rate;
                float alpha = Mathf.Sin(w) / (2f * q);
                float norm = 1f + alpha;
                b0 = alpha / norm;
                a1 = -2f * Mathf.Cos(w) / norm;
                a2 = (1f - alpha) / norm;
            }

            public float Step(float x)
            {
                // State starts at zero, so every new resonator begins at rest.
                float y = b0 * x - b0 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                return y;
            }
        }

        // A set of clips whose samples are computed on worker threads; each clip is
        // created on the main thread once its samples are ready.
        public sealed class MadeInTheBackground
        {
            private readonly string[] names;
            private readonly System.Threading.Tasks.Task<float[]>[] work;
            private readonly AudioClip[] clips;
            private int made;

            /// <summary>
            /// All tasks start here. The samples function runs on pool threads, so it must not
            /// touch Unity objects.
            /// </summary>
            public MadeInTheBackground(string name, int[] seeds, System.Func<int, float[]> samples)
            {
                names = new string[seeds.Length];
                work = new System.Threading.Tasks.Task<float[]>[seeds.Length];
                clips = new AudioClip[seeds.Length];
                for (int i = 0; i < seeds.Length; i++)
                {
                    // Each task captures its own copy of the seed, because the lambda runs later
                    // on another thread. Names come out as "name 1", "name 2", and so on.
                    int seed = seeds[i];
                    names[i] = name + " " + (i + 1);
                    work[i] = System.Threading.Tasks.Task.Run(() => samples(seed));
                }
            }

            // How many clips are really playable.
            public int Ready => made;

            /// <summary>
            /// This includes clips whose samples are still being computed.
            /// </summary>
            public int Count => clips.Length;

            // Create at most one clip whose samples have finished.
            public void Step()
            {
                // Making at most one clip per call spreads clip creation over several frames.
                for (int i = 0; i < clips.Length; i++)
                {
                    if (clips[i] == null && work[i].IsCompleted)
                    {
                        MakeClip(i);
                        return;
                    }
                }
            }

            /// <summary>
            /// random is clamped to 0..1, and 1 maps to the last ready clip. For example, with 3
            /// ready clips, 0.5 picks the second in index order. Returns null until the first clip
            /// exists. Each call can also make one more clip.
            /// </summary>
            public AudioClip Pick(float random)
            {
                Step();
                if (made == 0) return null;
                int want = Mathf.Min(made - 1, Mathf.FloorToInt(Mathf.Clamp01(random) * made));
                for (int i = 0, n = 0; i < clips.Length; i++)
                {
                    if (clips[i] == null) continue;
                    if (n++ == want) return clips[i];
                }
                return null;
            }

            private void MakeClip(int i)
            {
                // This guard keeps made from counting the same clip twice.
                if (clips[i] != null) return;
                clips[i] = CreatureSounds.Make(names[i], work[i].Result);
                made++;
            }
        }
    }
}
