using System.Threading.Tasks;
using UnityEngine;

namespace Husk.Audio
{
    /// <summary>Willie's voicebox: every sound is synthesised in code, deterministic from a seed.

    /// The whistle is generated sample-by-sample from <see cref="Chorus"/>. The laughs

    /// are voiced rather than whistled: a glottal pulse train through a formant bank.

    /// The rest - toots, chugs, boings, thuds and the anchor's fall - are built from

    /// oscillators, noise through resonators, and decaying sines.

    ///

    /// Sample generation is plain math, so <see cref="Kit"/> runs it on worker

    /// threads and hands the clips over as they land.</summary>
    public static class WillieSounds
    {
        /// <summary>
        /// Every generator and the resonator coefficients assume this rate.
        /// </summary>
        public const int Rate = 44100;

        /// <summary>Beats per minute of the whistled tune.</summary>
        public const float Tempo = 116f;

        /// <summary>The whistled melody as (MIDI note, beats).

        /// Note 0 is a rest.</summary>
        public static readonly (int note, float beats)[] Chorus =
        {
            (70, .5f), (71, 1f), (67, 1f), (69, 1f), (70, .5f), (71, .5f), (70, .5f), (71, .5f),
            (70, .5f), (71, .5f), (74, 1.5f), (70, .5f), (71, 1f), (67, 2f), (71, .5f), (74, .5f),
            (76, .5f), (74, .5f), (71, .5f), (69, 2f), (70, .5f), (71, 1f), (67, 1f), (69, 1f),
            (70, .5f), (71, .5f), (70, .5f), (71, .5f), (70, .5f), (71, .5f), (74, 1.5f), (76, .5f),
            (75, .5f), (76, .5f), (73, .5f), (74, .5f), (71, .5f), (69, .5f), (67, .5f), (71, .5f),
            (67, .5f), (69, .5f), (67, 2f), (0, .5f), (0, 2f),
        };

        /// <summary>Willie's whistle as PCM, with note slides, vibrato and a breathy

        /// chiff at each onset. Deterministic per seed.</summary>
        public static float[] WhistleSamples(int seed)
        {
            var rng = new System.Random(seed);
            float secondsPerBeat = 60f / Tempo;

            float total = 0;
            // secondsPerBeat holds seconds per beat, 60/116 ≈ 0.517 s.
            foreach (var (_, b) in Chorus) total += b * secondsPerBeat;
            int n = Mathf.CeilToInt(total * Rate);
            var data = new float[n];

            int count = Chorus.Length;
            var onset = new float[count + 1];
            var freqs = new float[count];
            float t0 = 0;
            for (int i = 0; i < count; i++)
            {
                onset[i] = t0;
                // Pitched an octave above the MIDI note: 12 is added before the A440 offset, so
                // note 70 plays at 440 * 2^(13/12), about 932 Hz. Rests get 0 Hz.
                freqs[i] = Chorus[i].note > 0 ? 440f * Mathf.Pow(2f, (Chorus[i].note + 12 - 69) / 12f) : 0f;
                t0 += Chorus[i].beats * secondsPerBeat;
            }
            // The closing onset lets onset[idx + 1] exist even for the last note.
            onset[count] = t0;

            var detune = new float[count];
            for (int i = 0; i < count; i++)
                detune[i] = 1f + (((float)rng.NextDouble() - .5f) * .012f);

            double phase = 0;
            float chiff = 0, env = 0;
            int idx = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                while (idx < count - 1 && t >= onset[idx + 1]) idx++;

                float nFreq = freqs[idx] * detune[idx];
                float into = t - onset[idx];
                float leftIn = onset[idx + 1] - t;
                // Glides from the previous note's pitch over the first 40 ms. It only applies
                // between two sounding notes, so nothing slides into or out of a rest.
                if (idx > 0 && freqs[idx] > 0 && freqs[idx - 1] > 0 && into < .04f)
                    nFreq = Mathf.Lerp(freqs[idx - 1] * detune[idx - 1], nFreq, into / .04f);

                // Vibrato of ±0.6% at 5.2 Hz, faded in over the first 0.35 s of each note.
                float vibrato = 1f + (.006f * Mathf.Clamp01(into / .35f) * Mathf.Sin(2f * Mathf.PI * 5.2f * t));
                bool sounding = freqs[idx] > 0;
                // Rises over 25 ms and falls over the last 30 ms. When the next note has the same
                // pitch, the +1 holds the release factor at 1 and the dip is skipped.
                float target = sounding
                    ? Mathf.Clamp01(into / .025f)
                        * Mathf.Clamp01((leftIn / .03f) + (idx + 1 < count && freqs[idx + 1] == freqs[idx] ? 1f : 0f))
                    : 0f;
                // The envelope glides over 12 ms rather than stepping.
                env = Mathf.MoveTowards(env, target, 1f / (.012f * Rate));

                // Phase holds still through rests, so the next note resumes without a jump. It is
                // a double to keep precision over the whole tune.
                if (sounding) phase += (nFreq * vibrato) / Rate;
                float tone = Mathf.Sin((float)(2.0 * System.Math.PI * phase)) + 0.06f * Mathf.Sin((float)(4.0 * System.Math.PI * phase));
                // One draw per sample, rests included, keeps the noise sequence fixed for a given
                // seed.
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // One-pole low-pass: each sample moves a quarter of the way to the new noise
                // value.
                chiff += (noise - chiff) * .25f;
                // The chiff is strongest at the onset and fades with a 1/18 s time constant down
                // to a 0.05 floor.
                float breath = chiff * (.05f + (.12f * Mathf.Exp(-into * 18f)));

                data[i] = ((tone * .85f) + breath) * env;
            }
            Normalise(data, .8f);
            return data;
        }

        /// <summary>A laugh: a run of "ha"s. Each one is a glottal pulse train

        /// sung through a three-formant bank, on a note that falls slightly

        /// with each "ha".</summary>
        public static float[] LaughSamples(int seed)
        {
            var rng = new System.Random(seed);
            // Five to seven "ha"s of 0.17 to 0.21 s each, plus 0.25 s for the last one to ring
            // out.
            int haCount = 5 + rng.Next(3);
            float each = .17f + ((float)rng.NextDouble() * .04f);
            int n = Mathf.CeilToInt((haCount * each + .25f) * Rate);
            var data = new float[n];

            var f1 = new Resonator(320f, 6f);
            var f2 = new Resonator(2400f, 9f);
            var f3 = new Resonator(3100f, 10f);
            double pulse = 0;
            float f0 = 760f + ((float)rng.NextDouble() * 120f);

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The clamp lets the tail past the last "ha" keep decaying it rather than starting
                // a new one.
                int k = Mathf.Min(haCount - 1, (int)(t / each));
                float into = t - (k * each);

                // Falls slightly over the laugh, with each "ha" starting a little sharp.
                float f = f0 * Mathf.Lerp(1f, .72f, k / (float)haCount) * (1f + .08f * Mathf.Exp(-into * 25f));
                // k / haCount stops short of 1, so with five "ha"s the last one sits at Lerp(1,
                // .72, .8) = 0.776 of f0.
                pulse += f / Rate;
                // Glottal cycle: a burst at the open phase, decaying through the cycle.
                float cycle = (float)(pulse - System.Math.Floor(pulse));
                // The -.3 offsets the pulse, which runs from 0.7 at the open phase to about -0.3
                // at the end of the cycle.
                float glottis = Mathf.Exp(-cycle * 6f) - .3f;
                // The fricative 'h' at the head of each "ha".
                float breath = (float)(rng.NextDouble() * 2.0 - 1.0) * Mathf.Exp(-into * 30f) * .6f;
                float attack = Mathf.Clamp01(into / .012f) * Mathf.Exp(-into * 9f);

                float excite = ((glottis * .8f) + breath) * attack;
                float y = (f1.Step(excite) * .7f) + (f2.Step(excite) * .9f) + (f3.Step(excite) * .4f);
                data[i] = Tanh(y * 2f);
            }
            Normalise(data, .85f);
            return data;
        }

        /// <summary>A steam whistle: three sines over a low note, under a whisper of breath.</summary>
        public static float[] SteamWhistleSamples(int seed, float seconds, float lowHz)
        {
            var rng = new System.Random(seed);
            int n = Mathf.CeilToInt(seconds * Rate);
            var data = new float[n];

            // The three-tone steam whistle: a root, a minor third and a fifth up,
            // all sounding together.
            var ratios = new float[] { 1f, 1.189f, 1.498f };
            var bodies = new Resonator[3];
            for (int k = 0; k < 3; k++) bodies[k] = new Resonator(lowHz * ratios[k], 60f);
            var air = new Resonator(5200f, 1.5f);

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Attack is 20% of the length, capped at 0.25 s, and release is 30%, capped at 0.5
                // s. An 0.8 s toot gets 0.16 s and 0.24 s.
                float attack = Mathf.Clamp01(t / Mathf.Min(.25f, seconds * .2f));
                float release = Mathf.Clamp01((seconds - t) / Mathf.Min(.5f, seconds * .3f));
                float hiss = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Pitch sags by up to 3% over the last 0.6 s.
                float sag = 1f - (.03f * Mathf.Clamp01((t - seconds + .6f) / .6f));
                // Each partial starts k radians out of phase, so the three don't all begin at zero
                // together.
                float body = 0;
                for (int k = 0; k < 3; k++)
                    body += Mathf.Sin(2f * Mathf.PI * lowHz * ratios[k] * sag * t + k) * (k == 0 ? .6f : .4f)
                          + bodies[k].Step(hiss) * .08f;
                float y = (body * .7f) + (air.Step(hiss) * .25f * (.5f + .5f * Mathf.Exp(-t * 3f)));
                data[i] = Tanh(y * 1.6f) * attack * release;
            }
            Normalise(data, .9f);
            return data;
        }

        /// <summary>The boiler's chug, two seconds of it: a thump and a rattle.</summary>
        public static float[] ChugSamples(int seed)
        {
            var rng = new System.Random(seed);
            // 88200 samples is two seconds at Rate.
            int n = 2 * Rate;
            var data = new float[n];
            var body = new Resonator(420f, 1.2f);
            var rattle = new Resonator(900f, 1.5f);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // The thump repeats every quarter second, the rattle every half, offset by 0.11s.
                float a = Mathf.Repeat(t, .25f);
                float b = Mathf.Repeat(t + .11f, .5f);
                // The thump in the second quarter of each half second plays at 0.7.
                float thump = body.Step(noise) * Mathf.Exp(-a * 22f) * (Mathf.Repeat(t, .5f) < .25f ? 1f : .7f);
                float tick = Mathf.Sin(2f * Mathf.PI * 70f * b) * Mathf.Exp(-b * 30f);
                float clank = rattle.Step(noise) * Mathf.Exp(-b * 40f) * .8f + tick * .6f;
                data[i] = Tanh((thump + clank) * 1.5f);
            }
            Normalise(data, .8f);
            return data;
        }

        /// <summary>The anchor's fall: a whine dropping in pitch for the warning time,

        /// then the thud and the ringing of the impact.</summary>
        public static float[] AnchorFallSamples(int seed, float seconds)
        {
            var rng = new System.Random(seed);
            float tail = 1.4f;
            // The 1.4 s tail after the warning time holds the impact. With seconds at or below
            // zero, the whole clip is impact.
            int n = Mathf.CeilToInt((seconds + tail) * Rate);
            var data = new float[n];
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float y;
                if (t < seconds)
                {
                    // The falling whine, growing louder as it drops.
                    float u = t / seconds;
                    // Squaring u keeps the pitch high early and drops it faster near impact, from
                    // 2200 Hz to 380 Hz, while the level rises from 0.25 to 0.8.
                    float freq = Mathf.Lerp(2200f, 380f, u * u);
                    phase += freq / Rate;
                    y = Mathf.Sin((float)(2.0 * System.Math.PI * phase)) * (.25f + (.55f * u));
                }
                else
                {
                    // Then the impact: a low thud with a burst of noise, and a few
                    // higher partials ringing on after it.
                    float a = t - seconds;
                    float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                    y = ((Mathf.Sin(2f * Mathf.PI * 55f * a) * 1.2f) + (white * .6f)) * Mathf.Exp(-a * 9f)
                        + ((Mathf.Sin(2f * Mathf.PI * 523f * a) + (.7f * Mathf.Sin(2f * Mathf.PI * 1371f * a)) + (.4f * Mathf.Sin(2f * Mathf.PI * 2244f * a))) * .35f * Mathf.Exp(-a * 3.5f));
                }
                data[i] = Tanh(y * 1.3f);
            }
            Normalise(data, .9f);
            return data;
        }

        /// <summary>A bell ting: a fundamental and a quickly fading partial 2.76 times higher.</summary>
        public static float[] TingSamples(int seed)
        {
            int n = Rate;
            var data = new float[n];
            // Seed 1 gives 2647 Hz. Seeds step the pitch by 10 Hz, and a negative seed lowers it.
            float fundamental = 2637f + (seed % 7 * 10f);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                data[i] = (Mathf.Sin(2f * Mathf.PI * fundamental * t)
                        + (.4f * Mathf.Sin(2f * Mathf.PI * fundamental * 2.76f * t) * Mathf.Exp(-t * 6f)))
                    * Mathf.Exp(-t * 4f) * Mathf.Clamp01(t / .002f);
            }
            Normalise(data, .7f);
            return data;
        }

        /// <summary>A rubber-spring boing: a decaying sine whose pitch wobbles and settles.</summary>
        public static float[] BoingSamples(int seed)
        {
            int n = Mathf.CeilToInt(.7f * Rate);
            var data = new float[n];
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // At t = 0 the pitch is 288 Hz (180 × 1.6). The 14 Hz wobble and the boost both
                // decay, settling on 180 Hz.
                float f = 180f * (1f + (.5f * Mathf.Sin(2f * Mathf.PI * 14f * t) * Mathf.Exp(-t * 3f)))
                        * (1f + (.6f * Mathf.Exp(-t * 8f)));
                phase += f / Rate;
                data[i] = Mathf.Sin((float)(2.0 * System.Math.PI * phase)) * Mathf.Exp(-t * 4f) * Mathf.Clamp01(t / .005f);
            }
            Normalise(data, .8f);
            return data;
        }

        /// <summary>A thud or swish: white noise through a damped resonator. Low centres

        /// with a thump at the start make the splat and the bang, high ones the swish.</summary>
        public static float[] NoiseSamples(int seed, float seconds, float centreHz, float q, float decay,
                                           float thumpHz)
        {
            var rng = new System.Random(seed);
            int n = Mathf.CeilToInt(seconds * Rate);
            var data = new float[n];
            var body = new Resonator(centreHz, q);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // The thump drops 40% in pitch across the sound and decays at 0.6 of the noise's
                // rate, so it outlasts the hiss. A thumpHz of 0 turns it off.
                float thump = thumpHz > 0 ? Mathf.Sin(2f * Mathf.PI * thumpHz * t * (1f - (.4f * t / seconds))) * Mathf.Exp(-t * decay * .6f) : 0f;
                data[i] = Tanh((body.Step(noise) + thump) * 1.8f) * Mathf.Exp(-t * decay) * Mathf.Clamp01(t / .004f);
            }
            Normalise(data, .85f);
            return data;
        }

        /// <summary>A swept whoop: a sine gliding up over half a second.</summary>
        public static float[] SlideSamples(int seed)
        {
            int n = Mathf.CeilToInt(.5f * Rate);
            var data = new float[n];
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float f = Mathf.Lerp(500f, 1800f, Mathf.SmoothStep(0, 1, t / .5f));
                phase += f / Rate;
                // Fades in over 20 ms and out over the last 50 ms, reaching zero exactly at 0.5 s.
                data[i] = Mathf.Sin((float)(2.0 * System.Math.PI * phase)) * Mathf.Clamp01(t / .02f) * Mathf.Clamp01((.5f - t) / .05f);
            }
            Normalise(data, .7f);
            return data;
        }

        /// <summary>The projector's whirr: filtered noise flickering at frame rate over a mains hum.</summary>
        public static float[] ProjectorSamples(int seed)
        {
            var rng = new System.Random(seed);
            int n = Rate; // One second.
            var data = new float[n];
            var mechanism = new Resonator(2600f, 3f);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Eighteen bursts a second; exp(-300·x) falls to 5% after 10 ms. The flicker and
                // the 60 and 120 Hz hum all complete whole cycles in the one second.
                float flicker = Mathf.Repeat(t, 1f / 18f);
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                data[i] = mechanism.Step(noise) * Mathf.Exp(-flicker * 300f) * .9f
                    + Mathf.Sin(2f * Mathf.PI * 60f * t) * .08f + Mathf.Sin(2f * Mathf.PI * 120f * t) * .04f;
            }
            Normalise(data, .6f);
            return data;
        }

        private static float Tanh(float x)
        {
            // Saturates beyond ±4, where tanh is already 0.9993. This also keeps Exp from
            // overflowing to infinity, which would give inf/inf = NaN.
            if (x > 4f) return 1f;
            if (x < -4f) return -1f;
            float e = Mathf.Exp(2f * x);
            return (e - 1f) / (e + 1f);
        }

        private static void Normalise(float[] data, float peak)
        {
            float m = 0;
            foreach (var x in data) m = Mathf.Max(m, Mathf.Abs(x));
            // Empty or silent arrays are left as they are rather than scaled by a near-zero peak.
            if (m < 1e-6f) return;
            float scale = peak / m;
            for (int i = 0; i < data.Length; i++) data[i] *= scale;
        }

        /// <summary>A two-pole resonator: the cheapest way to hang noise on a formant.</summary>
        private sealed class Resonator
        {
            /// <summary>
            /// Filter state is per instance, so each resonator serves one stream and must be
            /// stepped in sample order.
            /// </summary>
            private readonly float a1, a2, gain;
            private float y1, y2;

            public Resonator(float hz, float q)
            {
                float w = 2f * Mathf.PI * hz / Rate;
                // Pole radius from Q: at 320 Hz and Q 6, w ≈ 0.0456 and r ≈ 0.9962. Q is floored
                // at 0.1, so a zero Q cannot divide by zero.
                float r = Mathf.Exp(-w / (2f * Mathf.Max(.1f, q)));
                a1 = 2f * r * Mathf.Cos(w);
                a2 = -r * r;
                gain = 1f - r;
            }

            public float Step(float x)
            {
                float y = (gain * x) + (a1 * y1) + (a2 * y2);
                y2 = y1;
                y1 = y;
                return y;
            }
        }

        /// <summary>The kit of clips. Sample generation starts on worker threads as

        /// soon as the kit is constructed; the main thread only ever calls

        /// <see cref="AudioClip.Create(string, int, int, int, bool)"/> and <see cref="AudioClip.SetData(float[], int)"/>.</summary>
        public sealed class Kit
        {
            /// <summary>Everything Willie can say or do; the value indexes the kit.</summary>
            public enum Sound
            {
                Whistling, Laugh1, Laugh2, Laugh3, Toot, Blast, Chug, AnchorFall,
                Ting, Boing, Splat, Bang, Swish, Puff, Slide, Projector,
            }

            private readonly Task<float[]>[] work;
            private readonly AudioClip[] clips;
            private float anchorSeconds;

            public Kit(float anchorWarningSeconds)
            {
                anchorSeconds = anchorWarningSeconds;
                // The kit is indexed by each Sound's numeric value, so the members must stay
                // numbered 0 to count-1 without gaps.
                int count = System.Enum.GetValues(typeof(Sound)).Length;
                work = new Task<float[]>[count];
                clips = new AudioClip[count];
                for (int i = 0; i < count; i++)
                {
                    // Copy the index into a per-iteration local, because a for-loop variable is
                    // shared by every lambda. Capturing i directly would let each task see
                    // whatever value i holds when it finally runs.
                    var sound = (Sound)i;
                    // The task reads this captured copy, never the field, from its worker thread.
                    float seconds = anchorSeconds;
                    work[i] = Task.Run(() => Samples(sound, seconds));
                }
            }

            public static float[] Samples(Sound sound, float anchorSeconds)
            {
                switch (sound)
                {
                    // Fixed seeds make every clip identical from run to run.
                    case Sound.Whistling: return WillieSounds.WhistleSamples(1928);
                    case Sound.Laugh1: return WillieSounds.LaughSamples(11);
                    case Sound.Laugh2: return WillieSounds.LaughSamples(23);
                    case Sound.Laugh3: return WillieSounds.LaughSamples(37);
                    case Sound.Toot: return WillieSounds.SteamWhistleSamples(5, .8f, 392f);
                    case Sound.Blast: return WillieSounds.SteamWhistleSamples(7, 4.2f, 262f);
                    case Sound.Chug: return WillieSounds.ChugSamples(3);
                    case Sound.AnchorFall: return WillieSounds.AnchorFallSamples(9, anchorSeconds);
                    case Sound.Ting: return WillieSounds.TingSamples(1);
                    case Sound.Boing: return WillieSounds.BoingSamples(2);
                    case Sound.Splat: return WillieSounds.NoiseSamples(4, .35f, 700f, 1.2f, 12f, 90f);
                    case Sound.Bang: return WillieSounds.NoiseSamples(6, 1.1f, 300f, .8f, 5f, 48f);
                    case Sound.Swish: return WillieSounds.NoiseSamples(8, .25f, 4200f, 2.5f, 14f, 0f);
                    case Sound.Puff: return WillieSounds.NoiseSamples(10, .5f, 1400f, .9f, 8f, 0f);
                    case Sound.Slide: return WillieSounds.SlideSamples(12);
                    case Sound.Projector: return WillieSounds.ProjectorSamples(14);
                    // One silent sample rather than an empty array, so a clip can still be
                    // created.
                    default: return new float[1];
                }
            }

            public static string NameOf(Sound sound)
            {
                switch (sound)
                {
                    case Sound.Laugh1: return "WillieLaugh1";
                    case Sound.Laugh2: return "WillieLaugh2";
                    case Sound.Laugh3: return "WillieLaugh3";
                    // Other clips are named "Willie" plus the enum name, such as "WillieChug".
                    default: return "Willie" + sound;
                }
            }

            /// <summary>Turns at most one finished sample set into an <see cref="AudioClip"/>, so

            /// clip creation is spread over frames instead of happening all at once.</summary>
            public void Step()
            {
                // At most one clip per call. Call this from the main thread, as AudioClip
                // requires.
                for (int i = 0; i < clips.Length; i++)
                {
                    if (clips[i] != null || !work[i].IsCompleted) continue;
                    // Result on a faulted task throws an AggregateException, so a generator that
                    // threw surfaces here on the main thread.
                    float[] samples = work[i].Result;
                    var clip = AudioClip.Create(NameOf((Sound)i), samples.Length, 1, Rate, false);
                    clip.SetData(samples, 0);
                    clips[i] = clip;
                    return;
                }
            }

            public AudioClip Get(Sound sound)
            {
                int i = (int)sound;
                // While the samples are still being generated this returns null; it never waits
                // for the task.
                if (clips[i] == null && work[i].IsCompleted)
                {
                    float[] samples = work[i].Result;
                    clips[i] = AudioClip.Create(NameOf(sound), samples.Length, 1, Rate, false);
                    clips[i].SetData(samples, 0);
                }
                return clips[i];
            }

            public bool AllReady
            {
                get
                {
                    for (int i = 0; i < clips.Length; i++)
                        if (Get((Sound)i) == null) return false;
                    return true;
                }
            }
        }
    }
}
