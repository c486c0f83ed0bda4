using System;

namespace Husk.Net.Voice
{
    /// <summary>
    /// The walkie-talkie voice filter: a 350 Hz to 2.8 kHz band with handset clipping, a gentle
    /// hiss and the odd crackle while a message plays, and a squelch burst when a message starts
    /// (key-up) and when it ends (let-go).
    /// </summary>
    public class WalkieSound
    {
        // Band edges; tests pin these exact numbers.
        public const float LowCut = 350f;
        public const float HighCut = 2800f;

        // Burst lengths in seconds, at the start and at the end of a message.
        public const float KeyUpSeconds = 0.05f;
        public const float LetGoSeconds = 0.16f;

        private readonly int rate;
        private readonly Biquad hp1, hp2;
        private readonly Biquad lp1, lp2;
        private readonly Random noise;

        private bool wasTalking;
        private int burstLeft;
        private int burstLength;
        private float crackle;    // a little pop riding the message for its duration

        public WalkieSound(int sampleRate = VoiceMicrophone.SampleRate, int seed = 1973)
        {
            rate = sampleRate;
            hp1 = Biquad.HighPass(LowCut, rate); hp2 = Biquad.HighPass(LowCut, rate);
            lp1 = Biquad.LowPass(HighCut, rate); lp2 = Biquad.LowPass(HighCut, rate);
            noise = new Random(seed);
        }

        /// <summary>True while the key-up or let-go burst is still playing out.</summary>
        public bool Bursting { get { return burstLeft > 0; } }

        /// <summary>
        /// Filters <paramref name="length"/> samples of <paramref name="data"/> in place
        /// and returns true when the sound is ON (a talking message or a burst still playing).
        /// When silent the samples are zeroed.
        /// </summary>
        public bool Process(float[] data, int offset, int length, bool talking)
        {
            if (talking != wasTalking)
            {
                // At 16000 Hz the key-up burst is 800 samples and the let-go burst 2560. Any
                // change restarts the burst, even mid-burst.
                burstLength = burstLeft = (int)((talking ? KeyUpSeconds : LetGoSeconds) * rate);
                wasTalking = talking;
            }

            // Between messages, once the burst has played out, the output is silence.
            if (!talking && burstLeft <= 0)
            {
                // The filters are not stepped here, so they keep their state until the next
                // message.
                for (int i = 0; i < length; i++) data[offset + i] = 0f;
                return false;
            }

            float kick = 1.8f, drive = 1.6f, level = 0.8f;
            for (int i = 0; i < length; i++)
            {
                // During the let-go burst the input is silenced, but the filters still run and
                // their ring-out decays under the squelch.
                float x = talking ? data[offset + i] : 0f;
                // Two identical sections per edge give a steeper fourth-order slope.
                x = lp2.Step(lp1.Step(hp2.Step(hp1.Step(x * kick))));
                // tanh keeps the voice within ±0.8 before hiss is added.
                x = (float)Math.Tanh(x * drive) * level;   // handset clipping
                float hiss = (float)(noise.NextDouble() * 2.0 - 1.0);
                if (talking)
                {
                    // At 16000 Hz this is about 9.6 pops a second. Each halves in about 46 samples
                    // at 0.985 per sample.
                    if (noise.NextDouble() < 0.0006) crackle = 0.35f;   // a little pop
                    x += hiss * (0.025f + crackle);
                    crackle *= 0.985f;
                }
                if (burstLeft > 0)
                {
                    // Falls linearly from 1 toward 0 over the burst. Max guards a burst length of
                    // zero.
                    float fade = burstLeft / (float)Math.Max(1, burstLength);
                    x += hiss * 0.32f * fade;   // the squelch itself
                    burstLeft--;
                }
                // Hiss, crackle and squelch can push past ±1, so the result is clamped.
                data[offset + i] = Math.Max(-1f, Math.Min(1f, x));
            }
            return true;
        }

        // Normalised biquad from the audio EQ cookbook formulas, in double precision
        // while building, float at run time.
        private sealed class Biquad
        {
            private readonly float b0, b1, b2, a1, a2;
            private float x1, x2, y1, y2;

            /// <summary>
            /// All coefficients are divided by a0 so Step needs no division.
            /// </summary>
            private Biquad(double b0, double b1, double b2, double a0, double a1, double a2)
            { this.b0 = (float)(b0 / a0); this.b1 = (float)(b1 / a0); this.b2 = (float)(b2 / a0); this.a1 = (float)(a1 / a0); this.a2 = (float)(a2 / a0); }

            // Q of about 1/sqrt(2): the maximally flat Butterworth slope.
            public static Biquad LowPass(double cutoff, double rate)
            { double w0 = 2 * Math.PI * cutoff / rate, cos = Math.Cos(w0), alpha = Math.Sin(w0) / 1.4142;
                return new Biquad((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha); }

            public static Biquad HighPass(double cutoff, double rate)
            { double w0 = 2 * Math.PI * cutoff / rate, cos = Math.Cos(w0), alpha = Math.Sin(w0) / 1.4142;
                return new Biquad((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha); }

            public float Step(float x)
            {
                // Direct form I: the last two inputs and outputs are kept per instance.
                float y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                return y;
            }
        }
    }
}
