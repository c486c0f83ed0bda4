using System;
using System.Collections.Generic;
using UnityEngine;
using Husk.Core;

namespace Husk.Audio
{
    /// <summary>
    /// Which recording of a voice is played: the dub in the game's current
    /// language when a registered sound library has one, else the English
    /// clip that was given.
    /// </summary>
    public static class VoiceDub
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
            => libraries.RemoveAll(l => l == null);

        public static void Register(SoundLibrary library)
        {
            // Null and already-registered libraries are ignored; destroyed ones are pruned on each
            // add.
            if (library == null || libraries.Contains(library)) return;
            libraries.RemoveAll(l => l == null);
            libraries.Add(library);
        }

        public static void Unregister(SoundLibrary library)
            => libraries.Remove(library);

        /// <summary>The clip to play in the game's current language: the
        /// recording in that language when a library has one, else the one
        /// that was given.</summary>
        public static AudioClip Pick(AudioClip english)
            => Pick(english, Texts.Language);

        public static AudioClip Pick(AudioClip english, string language)
        {
            // English, or no language, returns the given clip without searching.
            if (english == null || string.IsNullOrEmpty(language) || language == "en") return english;
            // The first library in registration order that has a dub wins.
            for (int i = 0; i < libraries.Count; i++)
            {
                var library = libraries[i];
                if (library == null) continue;
                var clip = library.DubOf(english, language);
                if (clip != null) return clip;
            }
            return english;
        }

        /// <summary>Whether the clip is one of the recordings a library lists
        /// among its dubs.</summary>
        public static bool IsDubClip(AudioClip clip)
        {
            // Looks through every language's clips, not only the current one.
            if (clip == null) return false;
            for (int i = 0; i < libraries.Count; i++)
            {
                var library = libraries[i];
                if (library == null || library.dubs == null) continue;
                foreach (var d in library.dubs)
                    if (d != null && d.clips != null && Array.IndexOf(d.clips, clip) >= 0) return true;
            }
            return false;
        }

        /// <summary>Whether the clip has a recording in the language.</summary>
        public static bool IsDubbed(AudioClip english, string language)
            => english != null && Pick(english, language) != english;

        private static readonly List<SoundLibrary> libraries = new List<SoundLibrary>();
    }
}
