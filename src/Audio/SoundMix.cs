using Husk.Core;
using UnityEngine;

namespace Husk.Audio
{
    // The three sliders (Music, Ambience, Effects): one place that says how loud a kind of sound is, so a sound's own
    // volume is kept apart from the level the player set. Sources are scaled by a SoundKindTag on their AudioSource,
    // which applies this.
    public static class SoundMix
    {
        public static float Volume(SoundKind kind)
        {
            switch (kind)
            {
                case SoundKind.Music: return Mathf.Clamp01(GameSettings.MusicVolume);
                case SoundKind.Ambience: return Mathf.Clamp01(GameSettings.AmbienceVolume);
                // Own is never scaled by a slider, so a player's voice keeps its level whatever
                // the sliders say.
                case SoundKind.Own: return 1f;
                default: return Mathf.Clamp01(GameSettings.EffectsVolume);
            }
        }

        // The tag that does the scaling, on the same object: the source's own tag if it has one, else a new one. The tag
        // is given the kind and applied at once.
        public static SoundKindTag Tag(AudioSource source, SoundKind kind)
        {
            if (source == null) return null;
            // Only a tag bound to this very source counts. One object can hold several sources,
            // each with its own tag.
            SoundKindTag mine = null;
            foreach (var found in source.GetComponents<SoundKindTag>())
                if (found.Source == source) { mine = found; break; }
            if (mine == null)
            {
                mine = source.gameObject.AddComponent<SoundKindTag>();
                mine.Attach(source);
            }
            // An existing tag's kind is overwritten with the one asked for here.
            mine.Kind = kind;
            mine.ApplyNow();
            return mine;
        }

        // The level the source was played at, before any slider: the tag keeps it; with no tag it is the source's own level.
        public static float BaseVolume(AudioSource source)
        {
            if (source == null) return 0f;
            foreach (var found in source.GetComponents<SoundKindTag>())
                if (found.Source == source) return found.BaseVolume;
            return source.volume;
        }

        // The level to write on a source. When the level seen on it is no longer the one last written, something else set
        // it, and that becomes the base level; the result is the base level scaled by the slider.
        public static float Rescale(float seen, float written, ref float baseVolume, float slider)
        {
            // With base 0.8 and slider 0.5, 0.4 is written. The next time 0.4 is seen, it matches
            // and the base stays 0.8. If other code set 0.6 in between, the base becomes 0.6 and
            // 0.3 is written.
            if (!Mathf.Approximately(seen, written)) baseVolume = seen;
            return Mathf.Clamp01(baseVolume * Mathf.Clamp01(slider));
        }
    }
}
