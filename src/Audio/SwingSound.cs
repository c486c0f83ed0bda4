using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// A weapon swing's sound has to finish inside the swing.
    ///
    /// So every swing source is fitted to its weapon's swing: a clip
    /// that would play past the swing, a short tail and a fade ends
    /// with a fade instead of a cut. The source itself is faded, so
    /// every play of one weapon sounds at the same level as the last.
    /// Clips that fit within that time never fade at all.
    /// </summary>
    public static class SwingSound
    {
        /// <summary>How long a swing sound may outlast its swing.</summary>
        public const float Tail = 0.25f;

        /// <summary>How the outlast ends: a fade, never a cut.</summary>
        public const float Fade = 0.3f;

        /// <summary>A swing is allowed to keep the sound this long.</summary>
        public static float Hold(float swingSeconds)
            => Mathf.Max(0f, swingSeconds) + Tail;

        /// <summary>The longest a swing's sound may keep itself.</summary>
        public static float Longest(float swingSeconds)
            => Hold(swingSeconds) + Fade;

        /// <summary>
        /// How many seconds the source actually plays, counting the
        /// pitch it was given - which shortens the clip when it
        /// rises.
        /// </summary>
        public static float PlayedLength(AudioClip clip, float pitch)
        {
            // A source with no clip plays for zero seconds and is never faded.
            if (clip == null) return 0f;
            // Pitch divides the length, so a 1.2 s clip at pitch 1.5 plays for 0.8 s. A negative
            // pitch counts by its size. The 0.1 floor keeps pitch 0 from dividing by zero and
            // gives ten times the clip length.
            return clip.length / Mathf.Max(0.1f, Mathf.Abs(pitch));
        }

        /// <summary>
        /// With a 0.5 s swing, the hold is 0.75 s and the limit is 1.05 s. A clip playing exactly
        /// 1.05 s is left alone.
        /// </summary>
        public static bool NeedsFade(float playedSeconds, float swingSeconds)
            => playedSeconds > Longest(swingSeconds);

        /// <summary>
        /// Lets a source that would outlast its swing finish with a
        /// fade of its own, added to the source's own object. A source
        /// that fits is passed through untouched. Either way the same
        /// source is returned.
        /// </summary>
        public static AudioSource Fit(AudioSource source, float swingSeconds)
        {
            if (source == null) return null;
            // Reads the source's current clip and pitch, so both must be set before the call.
            if (!NeedsFade(PlayedLength(source.clip, source.pitch), swingSeconds))
                return source;
            var go = source.gameObject;
            // A new fade component is added on each call that needs one.
            var fade = go.AddComponent<SoundFadeOut>();
            // The fade is given the hold and Fade, the two parts of Longest.
            fade.Begin(source, Hold(swingSeconds), Fade);
            return source;
        }
    }
}
