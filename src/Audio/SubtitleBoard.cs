using System.Collections.Generic;
using UnityEngine;

namespace Husk.Audio
{
    /// <summary>What the screen shows. Lines queue up, oldest dropped first, and each leaves when its time is up.</summary>
    public class SubtitleBoard
    {
        /// <summary>
        /// since is when the current words went up; until is the time the row comes down.
        /// </summary>
        public class Entry
        {
            public string key;
            public string who;
            public string text;
            public bool caption;
            public float until;
            public float since;
        }

        private readonly List<Entry> entries = new List<Entry>();

        public IReadOnlyList<Entry> Entries => entries;

        /// <summary>Show a line, or keep it up if it's already up. Nothing gets a second row.</summary>
        public void Post(string key, string who, string text, bool caption, float now, float seconds)
        {
            // Empty text never posts, and it doesn't refresh a row already up under the same key
            // either.
            if (string.IsNullOrEmpty(text)) return;
            foreach (var e in entries)
                if (e.key == key)
                {
                    if (e.text != text) e.since = now; // new words; lift it afresh
                    e.who = who;
                    e.text = text;
                    e.caption = caption;
                    // Max, so posting again with a shorter time never cuts short a row already
                    // showing.
                    e.until = Mathf.Max(e.until, now + seconds);
                    return;
                }
            // New rows go on the end, so index 0 is always the oldest; past three rows the oldest
            // go first.
            entries.Add(new Entry { key = key, who = who, text = text, caption = caption, until = now + seconds, since = now });
            while (entries.Count > SubtitleRules.MaxLines) entries.RemoveAt(0);
        }

        public void Remove(string key) => entries.RemoveAll(e => e.key == key);
        /// <summary>
        /// A row whose time equals now is already gone.
        /// </summary>
        public void Expire(float now) => entries.RemoveAll(e => now >= e.until);
        public void Clear() => entries.Clear();
        public bool Shows(string text)
        {
            foreach (var e in entries) if (e.text == text) return true;
            return false;
        }
    }
}
