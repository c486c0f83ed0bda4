using System;
using System.Collections.Generic;
using System.Text;

namespace Husk.Net
{
    /// <summary>
    /// One accepted chat line. number rises by one with each accepted line and is never handed out
    /// twice by the same LobbyChatRules.
    /// </summary>
    public class LobbyChatEntry
    {
        public int number;
        public ulong sender;
        public int character;
        public int seat;
        public string text;
    }

    /// <summary>
    /// The lobby chat as a rule set: what people are allowed to say and how
    /// fast. MonoBehaviour-free so the cleaning and the throttle are tested
    /// without a scene.
    /// </summary>
    public class LobbyChatRules
    {
        /// <summary>Visible characters per line, after cleaning.</summary>
        public const int MaxLength = 200;
        /// <summary>Bytes per line as UTF-8; an emoji is four bytes.</summary>
        public const int MaxBytes = 500;
        /// <summary>Lines the history remembers.</summary>
        public const int HistorySize = 20;
        /// <summary>At most this many lines per sender...</summary>
        public const int RateCount = 3;
        /// <summary>...inside any window this long, in seconds.</summary>
        public const double RateSeconds = 2.0;

        readonly List<LobbyChatEntry> lines = new List<LobbyChatEntry>();
        /// <summary>
        /// Send times per sender. CanSend drops the ones outside the window, so a list holds at
        /// most RateCount recent times.
        /// </summary>
        readonly Dictionary<ulong, List<double>> sentAt = new Dictionary<ulong, List<double>>();

        /// <summary>The remembered lines, oldest first.</summary>
        public IReadOnlyList<LobbyChatEntry> Lines => lines;
        /// <summary>
        /// Clear does not reset this, so line numbers keep rising after a Clear.
        /// </summary>
        int nextNumber = 1;

        /// <summary>
        /// Ready to read: controls replaced by spaces (a newline typed into
        /// the box must not arrive as a line break), trimmed, clipped to
        /// MaxLength and then to MaxBytes. The clipping never splits a
        /// surrogate pair. Empty when nothing printable is left.
        /// </summary>
        public static string Clean(string typed)
        {
            if (string.IsNullOrEmpty(typed)) return "";

            var sb = new StringBuilder(typed.Length);
            foreach (var c in typed)
                sb.Append(char.IsControl(c) ? ' ' : c);
            var s = sb.ToString().Trim();

            // Cut may return MaxLength - 1 characters when the last one kept would be the high
            // half of a surrogate pair.
            if (s.Length > MaxLength) s = Cut(s, MaxLength);
            // One character at a time until the UTF-8 size fits. For example, 200 three-byte
            // characters make 600 bytes and end at 166 (498 bytes). A trailing pair goes as a
            // whole because Cut steps off the orphaned high surrogate.
            while (s.Length > 0 && Encoding.UTF8.GetByteCount(s) > MaxBytes)
                s = Cut(s, s.Length - 1);

            // Clipping can leave a space at the end.
            return s.TrimEnd();
        }

        /// <summary>
        /// Clip to the given length, stepping back off a trailing high
        /// surrogate so an emoji is never left half of one.
        /// </summary>
        static string Cut(string s, int length)
        {
            if (length <= 0) return "";
            // A high surrogate at the end would lose its low partner to the Substring.
            if (char.IsHighSurrogate(s[length - 1])) length--;
            return s.Substring(0, length);
        }

        /// <summary>
        /// May this sender send one more line now?
        /// </summary>
        public bool CanSend(ulong sender, double now)
        {
            // A sender with no recorded sends has used no part of the window.
            if (!sentAt.TryGetValue(sender, out var times)) return true;
            // A clock that went backwards is not a reason to sit out two
            // seconds.
            times.RemoveAll(t => now - t >= RateSeconds || t > now);
            // With 3 per 2 s, sends at 0, 0.5 and 1.0 refuse one at 1.9. At 2.0 the first has aged
            // out, because a time exactly RateSeconds old no longer counts.
            return times.Count < RateCount;
        }

        /// <summary>
        /// Accept a line from this sender and remember it, or null if it is
        /// blank once cleaned or the sender is sending too fast.
        /// </summary>
        public LobbyChatEntry Say(ulong sender, int character, int seat, string typed, double now)
        {
            var line = Clean(typed);
            // A blank line is refused before it is counted, so it uses no rate slot.
            if (line.Length == 0 || !CanSend(sender, now)) return null;

            if (!sentAt.TryGetValue(sender, out var times)) sentAt[sender] = times = new List<double>();
            times.Add(now);

            var entry = new LobbyChatEntry
            {
                number = nextNumber++,
                sender = sender, character = character, seat = seat, text = line,
            };
            // The oldest lines go first once the history passes HistorySize.
            lines.Add(entry);
            while (lines.Count > HistorySize) lines.RemoveAt(0);
            return entry;
        }

        /// <summary>Drop a sender's count: the next connection may reuse
        /// the id and must not inherit a throttle.</summary>
        public void Forget(ulong sender) => sentAt.Remove(sender);
        /// <summary>Empty the history and the counts.</summary>
        public void Clear()
        {
            lines.Clear();
            sentAt.Clear();
        }
    }
}
