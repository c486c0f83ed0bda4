using System.Collections.Generic;
using Husk.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.Audio
{
    /// <summary>The subtitles themselves: who's talking, what's behind, and who's on the screen this frame. SubtitleRules decides what earns a line; this decides which of the things that pass show.</summary>
    public static class Subtitles
    {
        /// <summary>What's showing now, in a box the HUD makes and a test reads.</summary>
        public static SubtitleBoard Board => board;

        private static readonly SubtitleBoard board = new SubtitleBoard();
        private static SubtitleTable english, table;
        private static string tableLanguage;
        private static readonly List<AudioSource> followed = new List<AudioSource>();
        /// <summary>
        /// One slot per followed line, filled each Tick. Null means the line was seen but nothing
        /// of it was heard, so its row comes down.
        /// </summary>
        private static readonly Dictionary<string, (string who, string text, float loudness)?> showing = new Dictionary<string, (string, string, float)?>();

        /// <summary>
        /// Runs at the start of every play, so nothing from a previous run is kept; a null
        /// tableLanguage forces Table to rebuild.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            table = null;
            english = null;
            tableLanguage = null;
            board.Clear();
            followed.Clear();
            ears = null;
            EarsForTests = null;
        }

        /// <summary>The words as written, for every clip -- what gets sent off to translate.</summary>
        public static SubtitleTable English
        {
            get
            {
                // Read once. A missing Subtitles resource hands Parse null.
                if (english == null)
                {
                    var asset = Resources.Load<TextAsset>("Subtitles");
                    english = SubtitleTable.Parse(asset != null ? asset.text : null);
                }
                return english;
            }
        }

        /// <summary>The words in the language being played, built again when the language changes.</summary>
        public static SubtitleTable Table
        {
            get
            {
                string language = Texts.Language;
                // Rebuilt only when the language differs from the one it was built for. For "en"
                // the table is the English object itself.
                if (table == null || tableLanguage != language)
                {
                    tableLanguage = language;
                    table = language == "en" ? English : SubtitleTexts.InLanguage(English, Texts.Current);
                }
                return table;
            }
        }

        /// <summary>For the voices: spoken lines, if the player wants them.</summary>
        private static bool Wanted(bool caption) => caption ? GameSettings.Captions : GameSettings.Subtitles;

        /// <summary>Tests that walk from room to room put their listener where they want it heard from; left null, the real one is used.</summary>
        public static Transform EarsForTests;

        /// <summary>Where the player hears from; the camera while they're in it. Null in the menu.</summary>
        private static AudioListener ears;
        public static Transform Ears()
        {
            if (EarsForTests != null) return EarsForTests;
            // A cached listener that has been disabled is dropped and the scene searched again;
            // the first active one found wins.
            if (ears == null || !ears.isActiveAndEnabled)
            {
                ears = null;
                foreach (var l in Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                    if (l.isActiveAndEnabled) { ears = l; break; }
            }
            return ears != null ? ears.transform : null;
        }

        /// <summary>How loud a sound of that loudness is at this point, with what's between counted.</summary>
        public static float LoudnessAt(Vector3 from, float volume, float minDistance, float maxDistance, float spatial)
        {
            var t = Ears();
            if (t == null) return 0;
            float distance = Vector3.Distance(from, t.position);
            // A blend of 0.5 or more counts as 3D: past maxDistance it is silent without casting
            // for walls, and below 0.5 walls never count.
            if (spatial >= 0.5f && distance >= maxDistance) return 0;
            // The listener's own walls don't count, or they'd be listening through it now.
            int walls = spatial >= 0.5f ? SoundReach.CountWalls(from, t.position, null, t.root, 1.2f) : 0;
            return SubtitleRules.Loudness(distance, walls, minDistance, maxDistance, volume, spatial);
        }

        /// <summary>A spoken line, with its caption when the player asked for those. Called when the source starts the clip, whoever started it.</summary>
        public static void Heard(AudioSource source)
        {
            if (source == null || source.clip == null) return;
            if (!GameSettings.Subtitles && !GameSettings.Captions) return;
            var line = Table.Find(source.clip.name);
            // Find's result must carry a non-null parts array. Lines with parts are shown by Tick
            // through Follow, not here.
            if (line == null || line.parts.Length > 0) return; // parts are followed while it plays
            if (!Wanted(line.caption)) return;
            if (!SubtitleRules.Heard(LoudnessAt(source.transform.position, SoundMix.BaseVolume(source), source.minDistance, source.maxDistance, source.spatialBlend))) return;
            string text = line.caption ? SubtitleRules.Bracketed(line.text) : line.text;
            // The clip stopped being the length it claims when the pitch changed.
            float seconds = SubtitleRules.ShowSeconds(text, source.clip.length / Mathf.Max(0.1f, Mathf.Abs(source.pitch)));
            // The key leaves out the take, so two takes of one line by the same speaker share a
            // row. A 4 s clip at pitch 2 counts as 2 s above; a pitch under 0.1 counts as 0.1.
            board.Post("clip:" + SubtitleRules.WithoutTake(SubtitleRules.Key(line.clip)) + ":" + line.who, line.who, text, line.caption, Time.unscaledTime, seconds);
        }

        /// <summary>A line that's followed while it's playing.</summary>
        public static void Follow(AudioSource source) { if (source != null && !followed.Contains(source)) followed.Add(source); }

        /// <summary>A sound with no speaker -- a critter, a bird. Shown only if the player turned captions on, and only while heard from where the sound is.</summary>
        public static void Caption(string id, Vector3 from, float volume, float maxDistance, float minDistance = 1.5f)
        {
            if (!GameSettings.Captions) return;
            string text = Table.CaptionText(id);
            if (text.Length == 0) return;
            if (!SubtitleRules.Heard(LoudnessAt(from, volume, minDistance, maxDistance, 1f))) return;
            // The key is the id, so hearing the same sound again keeps its one row up for another
            // 2.5 s.
            board.Post("caption:" + id, "", SubtitleRules.Bracketed(text), true, Time.unscaledTime, 2.5f);
        }

        public static void Caption(string id, AudioSource source, bool onlyBehind = false, float volume = -1)
        {
            if (source == null || !GameSettings.Captions) return;
            // A negative volume means the source's own base volume.
            float v = volume >= 0 ? volume : SoundMix.BaseVolume(source);
            if (onlyBehind) { CaptionBehind(id, source.transform.position, v, source.maxDistance); return; }
            Caption(id, source.transform.position, v, source.maxDistance, source.minDistance);
        }

        public static void CaptionBehind(string id, Vector3 from, float volume, float maxDistance)
        {
            if (!GameSettings.Captions) return;
            var ear = Ears();
            // With no listener nothing counts as behind, so nothing is captioned.
            if (ear == null || !SubtitleRules.IsBehind(ear.forward, from - ear.position)) return;
            // The near distance is always 1.5 here, whatever the source's minDistance is.
            Caption(id, from, volume, maxDistance, 1.5f);
        }

        /// <summary>Puts a line on regardless of settings — the pause menu's preview, which shows both at once.</summary>
        public static void ShowNow(string clipName, float seconds = 30)
        {
            var line = Table.Find(clipName);
            if (line == null) return;
            // A line with parts previews only its first part.
            string text = line.parts.Length > 0 ? line.parts[0].text : (line.caption ? SubtitleRules.Bracketed(line.text) : line.text);
            // This key has neither the speaker nor the take removed, so it never matches the row
            // Heard posts for the same line.
            board.Post("clip:" + SubtitleRules.Key(line.clip), line.who, text, line.caption, Time.unscaledTime, seconds);
        }

        public static void ShowCaptionNow(string id, float seconds = 30)
        {
            string text = Table.CaptionText(id);
            if (text.Length > 0) board.Post("caption:" + id, "", SubtitleRules.Bracketed(text), true, Time.unscaledTime, seconds);
        }

        /// <summary>Every frame: the loudest followed source of each line shows the part it's at, lines no longer heard come down, and everything whose time is up goes.</summary>
        public static void Tick()
        {
            float now = Time.unscaledTime;
            showing.Clear();
            // Walks backwards, so removing a destroyed source doesn't skip the one after it.
            for (int i = followed.Count - 1; i >= 0; i--)
            {
                var source = followed[i];
                if (source == null) { followed.RemoveAt(i); continue; }
                var line = source.clip != null ? Table.Find(source.clip.name) : null;
                // The source stays followed; it shows again once it plays a clip the table knows.
                if (line == null) continue; // something else is talking now; this one stopped
                string key = "follow:" + SubtitleRules.Key(line.clip); // overlapping clips of the same line (a pause and a resume can cross) share the one slot
                // The slot is claimed before any check, so a line whose sources are all silent
                // comes down this frame.
                if (!showing.ContainsKey(key)) showing[key] = null;
                float loudness = SoundMix.BaseVolume(source);
                // Loudness here is the source's own volume, with distance and walls left out.
                if (!GameSettings.Subtitles || !source.isActiveAndEnabled || !source.isPlaying || !SubtitleRules.Heard(loudness)) continue;
                var part = SubtitleRules.PartAt(line, source.time, VoiceDub.IsDubClip(source.clip), source.clip.length);
                if (part == null) continue;
                // The louder source wins; on a tie, the one met first in this backward walk keeps
                // the slot.
                if (showing[key].HasValue && loudness <= showing[key].Value.loudness) continue;
                showing[key] = (line.who, part.text, loudness);
            }
            foreach (var entry in showing)
                if (entry.Value.HasValue) board.Post(entry.Key, entry.Value.Value.who, entry.Value.Value.text, false, now, 0.6f);
                else board.Remove(entry.Key);
            // Expires after posting, so rows refreshed this frame survive.
            board.Expire(now);
        }
    }
}
