using System;
using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// One version's entry in patch-notes.json. JsonUtility fills fields by name, so a renamed
    /// field stops reading its key.
    /// </summary>
    [Serializable]
    public class VersionNotes
    {
        public string version;
        public string date; // YYYY-MM-DD
        public string title;
        public string[] notes;
        // Testing checklist for this version. Absent or empty means nothing to test.
        public TestItem[] tests;

        // Per-language strings (null/empty -> top-level English field). Pick reads the
        // active Texts.Language.
        public string title_es;
        public string title_pt;
        public string title_ru;
        public string[] notes_es;
        public string[] notes_pt;
        public string[] notes_ru;

        public string Title => Pick(title, title_es, title_pt, title_ru);
        public string[] Notes => Pick(notes, notes_es, notes_pt, notes_ru);

        private static T Pick<T>(T english, T es, T pt, T ru) where T : class
        {
            // Any active language other than es, pt or ru gets the English.
            T pick = Texts.Language == "es" ? es : Texts.Language == "pt" ? pt : Texts.Language == "ru" ? ru : null;

            // JsonUtility hands a field that was absent as "" or as a 0-length array: both
            // are "nothing in that language", which is the English, not a blank line where
            // the translation ought to be.
            if (pick is string text && text.Length == 0) pick = null;
            if (pick is Array block && block.Length == 0) pick = null;

            return pick ?? english;
        }
    }

    /// <summary>
    /// One checklist entry. A missing language degrades to the English, as always.
    /// </summary>
    [Serializable]
    public class TestItem
    {
        public string id;
        public string text;
        public string text_es;
        public string text_pt;
        public string text_ru;

        public string Text
        {
            get
            {
                var pick = Texts.Language == "es" ? text_es : Texts.Language == "pt" ? text_pt : Texts.Language == "ru" ? text_ru : null;
                // Same rule as VersionNotes: a null or "" translation falls back to the English.
                return string.IsNullOrEmpty(pick) ? text : pick;
            }
        }
    }

    [Serializable]
    public class PatchNotesFile
    {
        public VersionNotes[] versions;
    }

    /// <summary>
    /// Patch notes from the embedded patch-notes.json, newest first. Text missing in the
    /// active language degrades to English.
    /// </summary>
    public static class PatchNotes
    {
        /// <summary>
        /// Read and parsed once, then cached. ResetStatics clears it so a fresh play session reads
        /// the file again.
        /// </summary>
        private static PatchNotesFile loaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => loaded = null;

        public static VersionNotes[] All
        {
            get
            {
                if (loaded == null)
                {
                    loaded = Parse(LoadText());
                }

                // Parse makes sure versions is never null.
                return loaded.versions;
            }
        }

        /// <summary>The newest version in the list, whatever this build says it is.</summary>
        public static string Latest => All.Length > 0 ? All[0].version : "0.0.0";

        /// <summary>
        /// The entry for this build's own version; if none matches, the newest entry.
        /// </summary>
        public static VersionNotes CurrentNotes
        {
            get
            {
                foreach (var entry in All)
                {
                    // Compared as versions, so "v1.2" matches a build of "1.2.0".
                    if (Compare(entry.version, Current) == 0)
                    {
                        return entry;
                    }
                }

                return All.Length > 0 ? All[0] : null;
            }
        }

        /// <summary>The version this build runs. Player Settings outranks patch-notes.json's newest entry.</summary>
        public static string Current =>
            !string.IsNullOrEmpty(Application.version) ? Application.version : Latest;

        /// <summary>Blank or unreadable JSON is an empty list for the menu to show as unavailable.</summary>
        public static PatchNotesFile Parse(string json)
        {
            PatchNotesFile parsed = null;
            // A throw and a null result both end up as an empty file, never an exception.
            try { parsed = JsonUtility.FromJson<PatchNotesFile>(json); } catch (Exception) { }
            if (parsed == null) parsed = new PatchNotesFile();
            if (parsed.versions == null) parsed.versions = new VersionNotes[0];
            // After this, notes and tests are never null, so callers can loop over them without
            // checks.
            foreach (var entry in parsed.versions)
            {
                if (entry.notes == null) entry.notes = new string[0];
                if (entry.tests == null) entry.tests = new TestItem[0];
            }

            return parsed;
        }

        private static string LoadText()
        {
            var asset = Resources.Load<TextAsset>("patch-notes");
            return asset != null ? asset.text : "";
        }

        /// <summary>
        /// -1, 0, 1 between two dotted versions; a missing part is 0 and a v prefix is ignored.
        /// </summary>
        public static int Compare(string a, string b)
        {
            // "1.2" and "1.2.0" are equal, and "v1.10" is above "1.9". A part that is not a plain
            // number, such as "2-beta", counts as 0.
            var left = (a ?? "").Trim().TrimStart('v', 'V').Split('.');
            var right = (b ?? "").Trim().TrimStart('v', 'V').Split('.');
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                int x = i < left.Length && int.TryParse(left[i], out int lv) ? lv : 0;
                int y = i < right.Length && int.TryParse(right[i], out int rv) ? rv : 0;
                if (x != y)
                {
                    return x.CompareTo(y);
                }
            }

            return 0;
        }
    }
}
