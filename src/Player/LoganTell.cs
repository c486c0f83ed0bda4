using System;
using Husk.Audio;
using Husk.Core;
using Husk.Net;
using UnityEngine;

namespace Husk.Player
{
    /// <summary>
    /// The warning before each of Logan's madness pulses, shown and heard by everyone: his body
    /// twitches and he mutters. Nothing is shown on a dedicated server.
    /// </summary>
    public static class LoganTell
    {
        static AudioClip mutter;
        static int mutterSeed;

        /// <summary>Warnings shown so far this process: the editmode test reads it.</summary>
        public static int Shown { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Shown = 0; mutter = null; mutterSeed = 0; }

        public static void Warn(NetPlayer logan)
        {
            if (logan == null || CoopLaunch.IsDedicatedServer) return;

            // Counts only warnings that got past the null and server checks.
            Shown++;
            // The twitch lasts the warning time, but never less than 0.6 s.
            float seconds = Mathf.Max(0.6f, LoganTuning.Current.warningSeconds);

            // Reuse his twitch component if he already has one.
            LoganTwitch twitch = logan.GetComponent<LoganTwitch>();
            // Added once on first use and reused for every later warning.
            if (twitch == null) twitch = logan.gameObject.AddComponent<LoganTwitch>();
            twitch.Begin(seconds);

            // His mutter, timed to the shake so the two read as one. A fresh one is made only
            // every third pulse.
            mutterSeed++;
            // The first call always makes one because mutter is null. After that a new one comes
            // on the 3rd, 6th and 9th calls, and so on.
            if (mutter == null || mutterSeed % 3 == 0) mutter = MakeMutter("LoganMutter", mutterSeed);
            // Without a head bone, 1.6 m above his feet stands in.
            Vector3 at = logan.Head != null ? logan.Head.position : logan.transform.position + Vector3.up * 1.6f;
            OneShotAudio.Play(mutter, at, 0.9f, 1f, 14f, 0f, 1f, SoundKind.Effects);
            Subtitles.Caption("logan-mutter", at, 0.9f, 14f, 1.5f);
        }

        /// <summary>
        /// The mutter: a few low syllables over a wobbling voice, each syllable ringing through
        /// a two-pole resonator at its own pitch.
        /// </summary>
        public static AudioClip MakeMutter(string name, int seed)
        {
            float[] d = MutterSamples(seed);
            AudioClip clip = AudioClip.Create(name, d.Length, 1, 44100, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>The mutter's mono samples, exposed so the test harness can read what is played.</summary>
        public static float[] MutterSamples(int seed)
        {
            // The same seed always gives the same samples, noise included.
            System.Random random = new System.Random(seed);
            // 1.1 × 44100 = 48510.
            int n = 48510; // 1.1 s at 44100 Hz
            float[] d = new float[n];

            // The base pitch is 95 to 120 Hz, and there are 5 to 7 syllables.
            float basePitch = 95f + (float)random.NextDouble() * 25f;
            int syllables = 5 + random.Next(3);

            float[] start = new float[syllables];
            float[] pitch = new float[syllables];
            for (int i = 0; i < syllables; i++)
            {
                // Syllables are spread evenly from 0.05 s across 0.95 s, each jittered by up to
                // ±0.02 s.
                start[i] = 0.05f + i * (0.95f / syllables) + (float)(random.NextDouble() - 0.5) * 0.04f;
                pitch[i] = 450 + (float)random.NextDouble() * 700;
            }

            double phase = 0, ring = 0, r1 = 0, r2 = 0, smooth = 0;
            float peak = 0;

            for (int s = 0; s < n; s++)
            {
                float t = s / 44100f;

                float env = 0;
                float f = pitch[0];
                for (int i = 0; i < syllables; i++)
                {
                    // progress runs from 0 to 1 over the syllable. Jittered syllables may overlap:
                    // the loudest envelope is kept and the later syllable's pitch wins.
                    float progress = (t - start[i]) / (0.95f / syllables);
                    if (progress < 0 || progress > 1) continue;
                    // Reaches full level at one sixth of the syllable, then decays.
                    float attack = Mathf.Min(1, progress * 6);
                    env = Mathf.Max(env, attack * Mathf.Pow(1 - progress, 1.5f));
                    f = pitch[i];
                }

                float wobble = 1 + 0.08f * Mathf.Sin(t * 13);
                float drift = 1 - 0.15f * t;
                phase += basePitch * wobble * drift / 44100f;
                if (phase >= 1) phase -= 1;
                // A half-sine over the first 40 % of each cycle and silence for the rest.
                double pulse = phase < 0.4 ? Math.Sin(phase / 0.4 * Math.PI) : 0;
                double noise = random.NextDouble() * 2 - 1;

                double source = pulse * 0.9 + noise * 0.15;
                smooth += (source - smooth) * 0.12;

                // Two-pole resonator at the syllable's pitch.
                double w = 2 * Math.PI * f / 44100;
                const double rr = 0.985;
                // The pole radius 0.985 stays below 1, so the ringing dies away. Its large gain is
                // why the output is scaled by 0.02.
                double res = source + 2 * rr * Math.Cos(w) * r1 - rr * rr * r2;
                r2 = r1; r1 = res;
                ring = res * 0.02;

                float value = (float)((smooth * 0.8 + ring) * env);
                d[s] = value;
                peak = Mathf.Max(peak, Mathf.Abs(value));
            }

            // Normalise, boost and soft-limit.
            float norm = peak > 1e-6f ? 0.8f / peak : 0;
            for (int s = 0; s < n; s++)
                d[s] = (float)Math.Tanh(d[s] * norm * 1.2f) * 0.85f;
            return d;
        }
    }
}
