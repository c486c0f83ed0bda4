using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Husk.Core
{
    // One language's worth of words, read from TextAssets in Resources/Texts. Texts.Load
    // reads every asset in the language's folder into one table.
    //
    // A file looks like:
    //   { "language": "zh-CN", "texts": [ { "en": "Refuse", "text": "拒绝" }, ... ] }
    //
    // Phrases match on the whole English line -- half a message is worse than none, and a
    // new line just shows English until someone translates it.
    public class TextTable
    {
        // Phrases with {n} slots, turned into patterns the first time they are needed. The
        // whole-phrase table is the fast path; this is what stops one changed countdown
        // number losing its translation.
        List<(Regex regex, int count, string format)> patterns;

        public IEnumerable<string> Keys { get { return texts.Keys; } }
        public IEnumerable<string> SameKeys { get { return same; } }
        public int Count { get { return texts.Count; } }

        public int PhraseCount { get { return phrases.Count; } }

        public static TextTable Parse(string json)
        {
            var t = new TextTable();
            t.Add(json);
            return t;
        }

        /// <summary>
        /// Later files override earlier ones for the same key or phrase. An entry with a key goes
        /// to the key table, one with only "en" goes to phrases, and one with an empty "text" is
        /// dropped. Language comes from the first file that names one.
        /// </summary>
        public void Add(string json, string fileName = "")
        {
            if (string.IsNullOrEmpty(json)) return;
            File f = null;
            // A malformed file is logged and skipped, and the files already read stay in the
            // table.
            try { f = JsonUtility.FromJson<File>(json); }
            catch (ArgumentException e)
            {
                Debug.LogWarning("[HUSK texts] "
                    + (fileName.Length > 0 ? fileName : "a text file")
                    + " could not be read: " + e.Message);
            }
            if (f == null) return;
            if (!string.IsNullOrEmpty(f.language) && Language.Length == 0) Language = f.language;
            if (f.texts != null)
            {
                foreach (var e in f.texts)
                {
                    if (e == null || string.IsNullOrEmpty(e.text)) continue;
                    if (!string.IsNullOrEmpty(e.key)) texts[KeyOf(e.key)] = e.text;
                    else if (!string.IsNullOrEmpty(e.en)) phrases[e.en] = e.text;
                }
            }
            if (f.sameAsEnglish != null)
            {
                foreach (var s in f.sameAsEnglish) if (!string.IsNullOrEmpty(s)) same.Add(KeyOf(s));
            }
        }

        public string Get(string key, string fallback)
        {
            string v;
            return texts.TryGetValue(KeyOf(key), out v) ? v : fallback;
        }

        public bool Has(string key)
        {
            return texts.ContainsKey(KeyOf(key));
        }

        public string Phrase(string english)
        {
            if (string.IsNullOrEmpty(english)) return english;
            string v;
            return phrases.TryGetValue(english, out v) ? v : english;
        }

        public bool HasPhrase(string english)
        {
            return !string.IsNullOrEmpty(english) && phrases.ContainsKey(english);
        }

        public IEnumerable<string> Phrases { get { return phrases.Keys; } }

        // A line nobody has written verbatim, worked out from one that has: the digits are
        // wildcards and whatever is around them must match. Without this, a countdown of
        // "59 notes left" shows English because only "58 notes left" was ever translated --
        // and the words change every second. The rest of the line still translates.
        public bool TryPattern(string line, out string words)
        {
            // On failure, words is the line itself, so a caller can show it as it is.
            words = line;
            if (string.IsNullOrEmpty(line)) return false;

            string known;
            // A cached null marks a line already known to fail, so it fails again without another
            // regex pass.
            if (matched.TryGetValue(line, out known)) { words = known; return known != null; }

            if (patterns == null) BuildPatterns();

            string translated = null;
            // Patterns run from most literal text to least, so the first that matches and formats
            // is the most specific one.
            foreach (var entry in patterns)
            {
                var m = entry.regex.Match(line);
                if (!m.Success) continue;

                var args = new object[entry.count];
                for (int i = 0; i < entry.count; i++)
                {
                    var g = m.Groups["a" + i];
                    var value = g.Success ? g.Value : "";
                    // compose the captured part first -- a line on its own is usually already known
                    args[i] = HasPhrase(value) ? Phrase(value)
                        : value.Length > 0 && value.Length < line.Length && TryPattern(value, out var inner) ? inner
                        : value;
                }
                // A translation whose slots do not fit the values is dropped, and the next pattern
                // is tried.
                try { translated = string.Format(Plurals.Apply(entry.format, args), args); }
                catch (FormatException) { translated = null; }
                if (translated != null) break;
            }

            // most matches change next tick, so a countdown composes a new line every second;
            // holding them all would keep values nothing reads once they've changed.
            if (matched.Count > 512) matched.Clear();
            matched[line] = translated;
            if (translated == null) return false;
            words = translated;
            return true;
        }

        void BuildPatterns()
        {
            patterns = new List<(Regex regex, int count, string format)>();

            // Only one-digit slots, {0} to {9}, become wildcards. Anything else in braces is
            // treated as literal text.
            var digit = new Regex(@"\{(\d)\}");
            var known = new List<(string key, int weight)>();
            foreach (var key in phrases.Keys)
            {
                if (key.IndexOf('{') < 0 || !digit.IsMatch(key)) continue;
                // The weight is the literal text left once the slots are removed and the ends
                // trimmed. For example, "{0} notes left" weighs 10 ("notes left").
                known.Add((key, digit.Replace(key, "").Trim().Length));
            }
            known.Sort((a, b) => b.weight.CompareTo(a.weight));

            foreach (var pair in known)
            {
                var key = pair.key;
                // "{0}!" would become /^(.+?)!$/ and swallow every line ending in an
                // exclamation mark. There has to be something solid to anchor to.
                if (pair.weight < 3) continue;

                var sb = new StringBuilder("^");
                int at = 0, highest = 0;
                var seen = new HashSet<int>();
                foreach (Match m in digit.Matches(key))
                {
                    // A doubled "{{" in the format is one brace in the line shown, so the pattern
                    // looks for one.
                    sb.Append(Regex.Escape(key.Substring(at, m.Index - at))
                        .Replace(@"\{\{", @"\{").Replace(@"\}\}", @"\}"));

                    int argument = m.Groups[1].Value[0] - '0';
                    // The first use of a slot captures lazily. A repeat of that slot must be the
                    // same text again.
                    if (seen.Add(argument)) sb.Append("(?<a" + argument + ">.+?)");
                    else sb.Append(@"\k<a" + argument + ">");   // this value again, same matching one

                    // The argument count is the highest slot plus one. For example, a phrase using
                    // only {2} gets 3 arguments, and the unmatched ones are "".
                    highest = Math.Max(highest, argument + 1);
                    at = m.Index + m.Length;
                }
                sb.Append(Regex.Escape(key.Substring(at))
                    .Replace(@"\{\{", @"\{").Replace(@"\}\}", @"\}")).Append('$');

                try
                {
                    // The pattern is anchored at both ends, and Singleline lets a wildcard span
                    // line breaks.
                    patterns.Add((new Regex(sb.ToString(),
                        RegexOptions.CultureInvariant | RegexOptions.Singleline), highest, phrases[key]));
                }
                catch (ArgumentException) { }
            }
        }

        public bool IsSameAsEnglish(string key)
        {
            return same.Contains(KeyOf(key));
        }

        public static string KeyOf(string key)
        {
            // Keys are trimmed and lower-cased, and each run of characters outside a-z, 0-9, '.',
            // '-' and '_' becomes a dash, with dashes cut from both ends. For example, " Main
            // Menu/Play! " becomes "main-menu-play". Non-ASCII letters also turn into dashes, so
            // keys that differ only in those collide.
            if (string.IsNullOrEmpty(key)) return "";
            var sb = new StringBuilder(key.Length);
            bool lastDash = false;
            var lower = key.Trim().ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_';
                if (ok) { sb.Append(c); lastDash = false; }
                else if (!lastDash) { sb.Append('-'); lastDash = true; }
            }
            return sb.ToString().Trim('-');
        }

        readonly Dictionary<string, string> texts = new Dictionary<string, string>();
        readonly HashSet<string> same = new HashSet<string>();
        // whole lines, not words
        readonly Dictionary<string, string> phrases = new Dictionary<string, string>(StringComparer.Ordinal);

        // Filled in as TryPattern works out lines nobody translated whole, so the same one
        // is only composed once.
        readonly Dictionary<string, string> matched = new Dictionary<string, string>(StringComparer.Ordinal);

        public string Language { get; private set; } = "";

        [Serializable]
        class File
        {
            public string language = "";
            public Entry[] texts = new Entry[0];
            public string[] sameAsEnglish = new string[0];
        }

        [Serializable]
        class Entry
        {
            public string key = "";
            public string en = "";
            public string text = "";
        }
    }

    public static class Texts
    {
        static TextTable table;
        static string tableLanguage;
        static int version;

        // Language() used to rebuild its answer -- "en" included -- on every call, which is
        // once a frame or more per visible menu line, plus every Show() and Get(). The string
        // it reads is nearly always the one it read last time, so keep the last one out.
        static string languageRaw, languageClean;

        // Bumped whenever Current switches tables. UI labels are translated as their
        // canvases are built, so a player switching language in the middle of a page would
        // keep English until they left it -- the same component watches this instead.
        public static int Version { get { var _ = Current; return version; } }

        /// <summary>
        /// Runs as play starts, so the cached table and language are cleared even when statics
        /// survive between editor sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            table = null;
            tableLanguage = null;
            languageClean = null;
            languageRaw = null;
        }

        public static string Language
        {
            get
            {
                var raw = GameSettings.Language;
                // The null check covers the first call when the setting itself is null, since null
                // equals the cached null.
                if (raw != languageRaw || languageClean == null)
                {
                    languageRaw = raw;
                    languageClean = Languages.Clean(raw);
                }
                return languageClean;
            }
        }

        public static string Get(string key, string english)
        {
            // English never loads a table.
            if (Language == Languages.English) return english;
            return Current.Get(key, english);
        }

        // Any English line, by the words themselves. Missing lines show in English,
        // so an unfinished pack never shows a blank line.
        public static string T(string english)
        {
            if (string.IsNullOrEmpty(english) || Language == Languages.English) return english;
            return Current.Phrase(english);
        }

        // A message the game writes at runtime with values in it; the whole sentence is
        // the unit that gets translated.
        public static string F(string englishFormat, params object[] args)
        {
            // Plurals are fixed per {index} against the English -- the translated words may order
            // their slots differently, so the fix has to ride in with the line it fixes.
            var line = Plurals.Apply(T(englishFormat), args);
            try { return string.Format(line, args); }
            catch (FormatException)
            {
                try { return string.Format(englishFormat, args); }
                catch (FormatException) { return englishFormat; }
            }
        }

        // Sent over the network between peers that may not share a language: the English
        // format and its values travel as they are, and each peer translates them itself.
        const char PackStart = '\x01';
        const char PackSplit = '\x02';

        public static string Pack(string englishFormat, params object[] args)
        {
            var sb = new StringBuilder();
            sb.Append(PackStart).Append(englishFormat);
            foreach (var a in args)
                sb.Append(PackSplit).Append(a == null ? "" : a.ToString()
                    .Replace(PackSplit, ' ').Replace(PackStart, ' '));
            return sb.ToString();
        }

        // What a line from HUSKMessage should read as here -- plain text passes through,
        // carried as is and only translated when this client has the table for it.
        public static string Show(string line)
        {
            if (string.IsNullOrEmpty(line)) return line;
            if (line[0] != PackStart)
            {
                if (Language == Languages.English) return line;
                var t = Current;
                // the whole line when there is one -- the usual case, toasts being sentences
                if (t.HasPhrase(line)) return t.Phrase(line);

                // otherwise work it out from one that is translated: the digits are filled in
                if (t.TryPattern(line, out var composed)) return composed;
                return line;
            }

            // Split always yields at least the format, so args is never negative in size. All
            // values arrive as strings.
            var parts = line.Substring(1).Split(PackSplit);
            var args = new object[parts.Length - 1];
            // the arguments were carried in English, so each is translated before it
            // takes its place.
            for (int i = 1; i < parts.Length; i++) args[i - 1] = T(parts[i]);
            return F(parts[0], args);
        }

        // Something put on the wire that another peer treats as a phrase. Those peers do
        // not read this client's files, so what gets sent has to be English.
        public static string Wire(string englishFormat, params object[] args)
        {
            // If the values do not fit the format, the format is sent unfilled.
            try { return string.Format(englishFormat, args); }
            catch (FormatException) { return englishFormat; }
        }

        // A line exactly as it was written in English, for anything that keeps one -- what
        // Show on another machine translates again with its own files.
        public static string English(string line)
        {
            if (string.IsNullOrEmpty(line) || line[0] != PackStart) return line;
            var parts = line.Substring(1).Split(PackSplit);
            var args = new object[parts.Length - 1];
            // Values stay in English here, unlike in Show.
            for (int i = 1; i < parts.Length; i++) args[i - 1] = parts[i];
            try { return string.Format(parts[0], args); }
            catch (FormatException) { return parts[0]; }
        }

        public static TextTable Current
        {
            get
            {
                var l = Language;
                // Each language switch reads the assets again and bumps Version.
                if (table == null || tableLanguage != l)
                {
                    tableLanguage = l;
                    table = Load(l);
                    version++;
                }
                return table;
            }
        }

        public static TextTable Load(string language)
        {
            var t = new TextTable();
            // English gives an empty table without touching Resources.
            if (Languages.Clean(language) == Languages.English) return t;

            // Every asset in the folder, whatever it is called. Sorted, so two catalogues
            // naming the same key resolve the same way on every machine in a session.
            var assets = Resources.LoadAll<TextAsset>("Texts/" + Languages.Clean(language));
            // Files are read in ordinal name order, so on a clash the later name wins.
            Array.Sort(assets, (a, b) => string.CompareOrdinal(a.name, b.name));
            foreach (var f in assets) t.Add(f.text, f.name);
            return t;
        }
    }
}
