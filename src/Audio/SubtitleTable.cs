using System;
using System.Collections.Generic;
using UnityEngine;

namespace Husk.Audio
{
    // The subtitles for the spoken lines and the captions for other sounds, read from JSON.
    [Serializable]
    public class SubtitleTable
    {
        public Line[] lines = new Line[0];
        public Caption[] captions = new Caption[0];

        // Lines already looked up, by clip name (misses too).
        [NonSerialized]
        private Dictionary<string, Line> found;

        // A table from its JSON; an empty or missing text gives an empty table.
        public static SubtitleTable Parse(string json)
        {
            SubtitleTable table = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<SubtitleTable>(json);
            if (table == null) table = new SubtitleTable();
            if (table.lines == null) table.lines = new Line[0];
            if (table.captions == null) table.captions = new Caption[0];
            return table;
        }

        // The line for a clip: the one with the same name, else the first one that matches the name without its take number.
        public Line Find(string clipName)
        {
            if (string.IsNullOrEmpty(clipName)) return null;
            // The cache is never cleared and keeps misses as null, so lines changed after a lookup
            // still get the old answers.
            if (found == null) found = new Dictionary<string, Line>();
            if (found.TryGetValue(clipName, out var known)) return known;
            string key = SubtitleRules.Key(clipName);
            // For example, "Growl3" has the key "growl3" and, without its take number, "growl". A
            // line named "growl" matches it; a line named "growl1" does not.
            string withoutTake = SubtitleRules.WithoutTake(key);
            Line exact = null;
            Line sameLine = null;
            foreach (var line in lines)
            {
                if (line == null || string.IsNullOrEmpty(line.clip)) continue;
                string lineKey = SubtitleRules.Key(line.clip);
                if (lineKey == key)
                {
                    exact = line;
                    // An exact match wins even when a take-less match came earlier in the list.
                    break;
                }
                if (sameLine == null && lineKey == withoutTake) sameLine = line;
            }
            Line result = exact ?? sameLine;
            // The cache is keyed by the name as given, so " Growl" and "growl" are cached
            // separately but get the same line.
            found[clipName] = result;
            return result;
        }

        // A caption's text by its id, or "" if there is none.
        public string CaptionText(string id)
        {
            foreach (var caption in captions)
                if (caption != null && string.Equals(caption.id, id, StringComparison.OrdinalIgnoreCase))
                    return caption.text ?? "";
            return "";
        }

        [Serializable]
        public class Line
        {
            public bool caption;
            public string clip = "";
            public string who = "";
            public string text = "";
            public Part[] parts = new Part[0];
        }

        // A piece of a line, shown from `at` to `to` seconds into the clip; a dubbed clip's times are set at run time.
        [Serializable]
        public class Part
        {
            public float at;
            public float to;
            public string text = "";
            /// <summary>
            /// Dub times are not read from JSON. A value of -1 means not set, which the dubbed
            /// PartAt checks.
            /// </summary>
            [NonSerialized]
            public float dubAt = -1f;
            [NonSerialized]
            public float dubTo = -1f;
        }

        [Serializable]
        public class Caption
        {
            public string id = "";
            public string text = "";
        }
    }
}
