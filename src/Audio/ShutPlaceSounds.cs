/*
 * Plays the open or close sound of a ShutPlace at a point just above its Inside transform, with a
 * random pitch. Nothing plays for a null place or on a dedicated server. It first tries a
 * recording from CreatureSteps.Library, noting the outcome in LastClip, LastWasRecorded and
 * LastSource. If there is none, it builds five procedural clips once and plays a movement sound,
 * adding an impact only when closing. ResetStatics clears the cached clips and last-play state at
 * subsystem registration, so the next procedural play rebuilds them.
 */
using Husk.Items;
using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// What a drawer sounds like against a metal guide, and what a chest lid sounds like coming down —
    /// heard by whoever is near enough to reach the thing.
    /// </summary>
    public static class ShutPlaceSounds
    {
        /// <summary>
        /// Sample rate for the clips built here, used for both sample counts and clip frequency.
        /// </summary>
        private const int Rate = 44100;
        /// <summary>
        /// Built together by Make. A non-null slide stands for all five.
        /// </summary>
        private static AudioClip slide, knock, creak, click, bump;
        /// <summary>
        /// Passed to every OneShotAudio.Play call here, on both the recorded and the procedural
        /// path.
        /// </summary>
        public const float Reach = 9f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Statics survive a domain reload with Domain Reload disabled — and a destroyed AudioClip keeps its place.
            slide = knock = creak = click = bump = null;
            // Also clears what the last play left behind, so no clip or source from an earlier
            // session is reported.
            LastClip = null;
            LastSource = null;
            LastWasRecorded = false;
        }

        public static void Play(ShutPlace place, bool opening)
        {
            if (place == null || Net.CoopLaunch.IsDedicatedServer) return;
            Vector3 at = place.Inside.position + Vector3.up * 0.1f;
            // One pitch between 0.94 and 1.06 is shared by both sounds of a call.
            float pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            // A recording always wins. The procedural clips are used only when no clip was picked.
            if (PlayRecorded(place.kind, opening, at, pitch, place.seconds)) return;
            // Builds the clips on first use only, so any later call returns at once.
            Make();
            switch (place.kind)
            {
                case PlaceKind.Drawer:
                    // Opening slides 5% higher and closing 5% lower than the shared pitch.
                    OneShotAudio.Play(slide, at, 0.32f, pitch * (opening ? 1.05f : 0.95f), Reach, 0f, 1f, SoundKind.Effects);
                    if (!opening) OneShotAudio.Play(knock, at, 0.28f, pitch, Reach, 0f, 1f, SoundKind.Effects);
                    break;
                case PlaceKind.Chest:
                    // The chest creak plays at 0.8 of the pitch, so its lid sounds heavier than
                    // the default creak.
                    OneShotAudio.Play(creak, at, 0.16f, pitch * 0.8f, Reach, 0f, 1f, SoundKind.Effects);
                    if (!opening) OneShotAudio.Play(bump, at, 0.35f, pitch, Reach, 0f, 1f, SoundKind.Effects);
                    break;
                default:
                    OneShotAudio.Play(creak, at, 0.18f, pitch, Reach, 0f, 1f, SoundKind.Effects);
                    if (!opening) OneShotAudio.Play(click, at, 0.3f, pitch, Reach, 0f, 1f, SoundKind.Effects);
                    break;
            }
        }

        /// <summary>
        /// Updated on each call that reaches PlayRecorded, not when Play returns early. LastSource
        /// changes only when a clip was found, so after a miss it still holds the earlier source.
        /// </summary>
        public static bool LastWasRecorded { get; private set; }
        public static AudioClip LastClip { get; private set; }
        public static AudioSource LastSource { get; private set; }

        /// <summary>A real recording for a drawer or a wardrobe, when the library holds one, instead of the procedural sounds.</summary>
        private static bool PlayRecorded(PlaceKind kind, bool opening, Vector3 at, float pitch, float swingSeconds)
        {
            SoundLibrary library = CreatureSteps.Library;
            // Pick receives null when no library exists. Drawers use drawerSounds, and every other
            // kind, Chest included, uses wardrobeSounds.
            AudioClip clip = SoundLibrary.Pick(library != null
                ? (kind == PlaceKind.Drawer ? library.drawerSounds : library.wardrobeSounds)
                : null);
            LastClip = clip;
            LastWasRecorded = clip != null;
            if (clip == null) return false;
            float lidPitch = kind == PlaceKind.Chest ? 0.82f : 1f;
            float volume = kind == PlaceKind.Drawer ? 0.38f : 0.33f;
            // For example, closing a chest at shared pitch 1.0 gives 0.82 × 0.96 ≈ 0.79. The
            // place's seconds value is passed on to SwingSound.Fit.
            LastSource = SwingSound.Fit(OneShotAudio.Play(clip, at, volume, pitch * lidPitch * (opening ? 1.03f : 0.96f), Reach, 0f, 1f, SoundKind.Effects), swingSeconds);
            return true;
        }

        private static void Make()
        {
            if (slide != null) return;
            // Fixed seeds, so every rebuild gives identical clips.
            slide = Slide("ShutPlaceSlide", 0.30f, 731);
            knock = Knock("ShutPlaceKnock", 0.09f, 180f, 732);
            click = Knock("ShutPlaceClick", 0.05f, 900f, 733);
            bump = Knock("ShutPlaceBump", 0.16f, 95f, 734);
            creak = Creak("ShutPlaceCreak", 0.32f, 735);
        }

        /// <summary>
        /// Smoothed noise (0.86) roughened by Perlin noise between 0.45 and 1.0. It has a half-sine
        /// envelope over the clip and a 10 ms attack; 0.30 s gives 13230 samples.
        /// </summary>
        private static AudioClip Slide(string name, float seconds, int seed)
        {
            System.Random random = new System.Random(seed);
            int count = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[count];
            float smooth = 0f, noiseSeed = (float)random.NextDouble() * 10f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                smooth = Mathf.Lerp((float)(random.NextDouble() * 2.0 - 1.0), smooth, 0.86f);
                float gouge = 0.45f + 0.55f * Mathf.PerlinNoise(noiseSeed, t * 55f);
                float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / seconds)) * Mathf.Clamp01(t / 0.01f);
                data[i] = Mathf.Clamp(smooth * 3.2f * gouge * env, -1f, 1f) * 0.6f;
            }
            return Clip(name, data);
        }

        private static AudioClip Knock(string name, float seconds, float hz, int seed)
        {
            System.Random random = new System.Random(seed);
            int count = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[count];
            float smooth = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                smooth = Mathf.Lerp((float)(random.NextDouble() * 2.0 - 1.0), smooth, 0.6f);
                // The tone decays to e^-6 by the end of the clip, whatever its length. The noise
                // smack decays at a fixed 90 per second.
                float body = Mathf.Sin(Mathf.PI * 2f * hz * t) * Mathf.Exp(-t * 6f / seconds);
                float smack = smooth * Mathf.Exp(-t * 90f);
                // A 2 ms attack. The ×0.7 after the clamp caps the peak at 0.7.
                data[i] = Mathf.Clamp((body * 0.8f + smack * 0.7f) * Mathf.Clamp01(t / 0.002f), -1f, 1f) * 0.7f;
            }
            return Clip(name, data);
        }

        private static AudioClip Creak(string name, float seconds, int seed)
        {
            System.Random random = new System.Random(seed);
            int count = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[count];
            float noiseSeed = (float)random.NextDouble() * 10f;
            float phase = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // Pitch glides from 620 to 470 Hz with about ±110 Hz of Perlin wobble. That is
                // higher than ProceduralAudio's creak, with softer clipping (×2.2) and a louder
                // 0.25 peak.
                float hz = Mathf.Lerp(620f, 470f, t / seconds) + (Mathf.PerlinNoise(noiseSeed, t * 30f) - 0.5f) * 220f;
                phase += Mathf.PI * 2f * hz / Rate;
                float bow = Mathf.Sin(Mathf.PI * t / seconds);
                data[i] = Mathf.Clamp(Mathf.Sin(phase) * 2.2f, -1f, 1f) * bow * 0.25f;
            }
            return Clip(name, data);
        }

        /// <summary>
        /// One channel at Rate, not streamed, filled from offset 0.
        /// </summary>
        private static AudioClip Clip(string name, float[] data)
        {
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
