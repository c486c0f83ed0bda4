using System;
using Husk.Core;
using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// Plays a sound that isn't rain: a lighter being opened or lit, glass
    /// breaking, a metal tin struck. Created on the spot and destroyed when
    /// it has played, so a sound can be added anywhere without a prefab.
    ///
    /// Made up from code at first (see ProceduralAudio). Put real recordings
    /// in the SoundLibrary asset when there are any.
    /// </summary>
    public static class OneShotAudio
    {
        /// <summary>
        /// Statics are reset at the start of each play session, so the counts don't carry over when
        /// domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCounters() { Played = 0; LastClipName = ""; LastClip = null; }

        public static AudioSource Play(AudioClip clip, Vector3 position,
            float volume = 1f, float pitch = 1f, float maxDistance = 16f, float muffle = 0f,
            float spatial = 1f, SoundKind kind = SoundKind.Effects)
        {
            if (clip == null) return null;
            // No sound device on a dedicated server.
            if (Net.CoopLaunch.IsDedicatedServer) return null;
            // A dubbed recording may stand in for the clip, if one exists.
            clip = VoiceDub.Pick(clip);
            // The host is named after, and lives as long as, the clip VoiceDub returned, not the
            // one passed in.
            var host = new GameObject("Sound: " + clip.name);
            host.transform.position = position;
            var source = host.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = Mathf.Clamp01(volume);
            source.pitch = pitch;
            source.spatialBlend = spatial;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.5f;
            source.maxDistance = maxDistance;
            source.dopplerLevel = 0f;
            if (muffle > 0f) host.AddComponent<AudioLowPassFilter>().cutoffFrequency = muffle;
            // Effects at full volume are left untagged; every other kind is always tagged.
            if (kind != SoundKind.Effects || GameSettings.EffectsVolume < 0.999f) SoundMix.Tag(source, kind);
            source.Play();
            // Anything that gets heard gets written too, when its own sound
            // set has a line for it.
            Subtitles.Heard(source);
            // The host lives the clip's length divided by |pitch|, plus 0.3 s: a 2 s clip at pitch
            // 0.5 lives 4.3 s. Pitch is floored at 0.1 for this.
            UnityEngine.Object.Destroy(host, clip.length / Mathf.Max(0.1f, Mathf.Abs(pitch)) + 0.3f);
            Played += 1;
            LastClipName = clip.name;
            LastClip = clip;
            return source;
        }

        /// <summary>How many shots have been played (EditMode tests read this).</summary>
        public static int Played { get; private set; }
        /// <summary>The last clip played, by name (EditMode tests read this).</summary>
        public static string LastClipName { get; private set; } = "";
        /// <summary>The last clip played, as the clip (EditMode tests read it).</summary>
        public static AudioClip LastClip { get; private set; }
    }
}
