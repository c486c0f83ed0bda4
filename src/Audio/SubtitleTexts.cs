using System.Collections.Generic;
using System.Globalization;
using Husk.Core;

namespace Husk.Audio
{
    /// <summary>Gets the subtitle file translatable: the keys a spoken line, each of its parts, and a caption go under; builds the same file in another language; and reads the timing a translated line's parts may carry for a dubbed clip.</summary>
    public static class SubtitleTexts
    {
        public static string LineKey(string clip) => "subtitle." + TextTable.KeyOf(clip);
        /// <summary>
        /// Index counts from zero and the key from one: index 0 gives "subtitle.&lt;key&gt;.part1".
        /// </summary>
        public static string PartKey(string clip, int index) => LineKey(clip) + ".part" + (index + 1);

        /// <summary>Where a part is, in seconds, in a dubbed clip of the line.</summary>
        public static string TimingKey(string clip, int index) => "timing." + TextTable.KeyOf(clip) + ".part" + (index + 1);
        public static string CaptionKey(string id) => "caption." + TextTable.KeyOf(id);
        public static string WhoKey(string who) => "who." + TextTable.KeyOf(who);

        /// <summary>Everything to send to translation, as it's read now: spoken lines (whole, and part by part), the captions, and whose names they are, source first.</summary>
        public static List<KeyValuePair<string, string>> AllKeys(SubtitleTable english)
        {
            var list = new List<KeyValuePair<string, string>>();
            var people = new HashSet<string>();
            foreach (var line in english.lines)
            {
                if (line == null) continue;
                // The set keeps each speaker's name to one entry, in the order they first speak.
                if (!string.IsNullOrEmpty(line.who) && people.Add(line.who))
                    list.Add(new KeyValuePair<string, string>(WhoKey(line.who), line.who)); // once per person, however many lines they speak
                // A line with parts sends only its parts; its whole text is sent only when it has
                // none.
                if (line.parts != null && line.parts.Length > 0)
                    for (int i = 0; i < line.parts.Length; i++)
                        list.Add(new KeyValuePair<string, string>(PartKey(line.clip, i), line.parts[i].text));
                else
                    list.Add(new KeyValuePair<string, string>(LineKey(line.clip), line.text));
            }
            foreach (var c in english.captions) if (c != null) list.Add(new KeyValuePair<string, string>(CaptionKey(c.id), c.text));
            return list;
        }

        /// <summary>"22.5-23.8" into numbers. Missing or one-sided isn't an answer.</summary>
        public static bool TryTiming(string text, out float at, out float to)
        {
            // Use at and to only when this returns true; a failed parse can leave either changed.
            at = to = -1f;
            if (string.IsNullOrEmpty(text)) return false;
            // Split on '-' means a negative number gives three or more pieces and fails.
            // "22.5-23.8" gives at 22.5, to 23.8; "23.8-22.5", "5-5" and "-1-2" are refused.
            var parts = text.Split('-');
            // Invariant culture, so "22.5" reads the same whatever the machine's locale; "22,5"
            // never parses.
            var c = CultureInfo.InvariantCulture;
            return parts.Length == 2 && float.TryParse(parts[0].Trim(), NumberStyles.Float, c, out at)
                && float.TryParse(parts[1].Trim(), NumberStyles.Float, c, out to) && to > at && at >= 0f;
        }

        public static SubtitleTable InLanguage(SubtitleTable english, TextTable language)
        {
            var result = new SubtitleTable();
            var lines = new List<SubtitleTable.Line>();
            foreach (var line in english.lines)
            {
                // Null lines are dropped, so the result can hold fewer lines than the source.
                if (line == null) continue;
                var done = new SubtitleTable.Line
                {
                    clip = line.clip,
                    who = string.IsNullOrEmpty(line.who) ? line.who : language.Get(WhoKey(line.who), line.who), // the same person is called the same thing each line, in this language too
                    text = string.IsNullOrEmpty(line.text) ? line.text : language.Get(LineKey(line.clip), line.text),
                    caption = line.caption,
                    parts = new SubtitleTable.Part[line.parts != null ? line.parts.Length : 0],
                };
                for (int i = 0; i < done.parts.Length; i++)
                {
                    // The source at and to are kept as they are; the language only replaces the
                    // text.
                    done.parts[i] = new SubtitleTable.Part { at = line.parts[i].at, to = line.parts[i].to, text = language.Get(PartKey(line.clip, i), line.parts[i].text) };
                    // A missing timing key comes back "", which fails, so dubAt and dubTo keep
                    // their defaults.
                    if (TryTiming(language.Get(TimingKey(line.clip, i), ""), out float at, out float to))
                    { done.parts[i].dubAt = at; done.parts[i].dubTo = to; }
                }
                lines.Add(done);
            }
            result.lines = lines.ToArray();
            var captions = new List<SubtitleTable.Caption>();
            foreach (var c in english.captions)
            {
                if (c == null) continue;
                captions.Add(new SubtitleTable.Caption { id = c.id, text = language.Get(CaptionKey(c.id), c.text) });
            }
            result.captions = captions.ToArray();
            return result;
        }
    }
}
