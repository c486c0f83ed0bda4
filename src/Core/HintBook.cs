using System;
using System.Collections.Generic;
using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// Which cards have been read, and the one on screen right now.
    ///
    /// Plain data: the caller passes in the clock, and Save()/Load() hand a string
    /// to whoever asked.
    /// </summary>
    public class HintBook
    {
        /// <summary>How long a card stays up.</summary>
        public const float ShowSeconds = 7f;

        // "one at a time, not all at once": a quiet spell between cards.
        public const float GapSeconds = 4f;

        // How long after a scare it takes before it is a quiet moment again.
        public const float AfterScareSeconds = 12f;

        /// <summary>null while the screen is bare.</summary>
        public HintId? Showing { get; private set; }

        public bool Seen(HintId id) => seen.Contains(id);
        public int SeenCount => seen.Count;

        /// <summary>For the pause-menu overview and its tests — not a play queue.</summary>
        public IReadOnlyList<HintId> Waiting => waiting;

        /// <summary>
        /// A teachable thing happened. Ignored when seen already, already queued, on
        /// screen, or the module is off — most call sites do not check any of that.
        /// </summary>
        public void Meet(HintId id)
        {
            // Duplicates are dropped here, so a repeated event never queues a card twice or
            // re-queues the one on screen.
            if (!On || seen.Contains(id) || waiting.Contains(id) || Showing == id) return;
            waiting.Add(id);
        }

        /// <summary>
        /// Marks a card learned without showing it. Returns true only the first time.
        /// </summary>
        public bool Learned(HintId id)
        {
            // Without this, the card on screen would be reported as newly learned a second time.
            if (Showing == id) return false;      // the card on screen is already being learned
            waiting.Remove(id);
            return seen.Add(id);
        }

        /// <summary>
        /// Advance the queue. Returns the card that came up this call, which is also
        /// what the caller should arm the voiceover for (null while the spell is running).
        /// </summary>
        public HintId? Tick(float now, bool quiet)
        {
            // Expiry is handled before the On check so a card that timed out still starts the gap.
            if (Showing != null && now >= showingUntil)
            {
                Showing = null;
                quietUntil = now + GapSeconds;
            }
            // Switching off drops both the queue and the card on screen.
            if (!On) { waiting.Clear(); Showing = null; return null; }
            if (Showing != null || !quiet || now < quietUntil) return null;

            while (waiting.Count > 0)
            {
                var next = waiting[0];
                waiting.RemoveAt(0);
                if (seen.Contains(next)) continue; // seen since it was queued
                // A card counts as seen the moment it comes up, not when it finishes, so a card
                // cut short is not shown again.
                seen.Add(next);
                Showing = next;
                showingUntil = now + ShowSeconds;
                return next;
            }
            return null;
        }

        /// <summary>How strongly the card shows right now: it fades in and out.</summary>
        public float Alpha(float now)
        {
            if (Showing == null) return 0f;
            float left = showingUntil - now;
            // A 0.5 s fade at each end of the 7 s card. Example: 0.25 s in gives (7 - 6.75) / 0.5
            // = 0.5, mid-card clamps to 1, and 0.25 s before the end gives 0.5.
            return Mathf.Clamp01(Mathf.Min((ShowSeconds - left) / 0.5f, left / 0.5f));
        }

        /// <summary>Put a card on screen right away, seen or not.</summary>
        public void ShowNow(HintId id, float now)
        {
            // Does not mark the card seen or take it out of the queue, so Tick can still bring it
            // up later.
            Showing = id;
            showingUntil = now + ShowSeconds;
        }

        /// <summary>
        /// Take the card off screen and start the quiet spell before the next.
        /// </summary>
        public void Hide(float now)
        {
            if (Showing == null) return;
            Showing = null;
            quietUntil = now + GapSeconds;
        }

        /// <summary>The debug menu's "forget which hints have shown so far".</summary>
        public void ForgetSeen()
        {
            seen.Clear();
            waiting.Clear();
        }

        /// <summary>Save string: comma-separated ids, sorted so the file is stable.</summary>
        public string Save()
        {
            var ids = new List<string>();
            foreach (var id in seen) ids.Add(((int)id).ToString());
            // Ordinal string order, so "10" sorts before "2". It is stable, not numeric.
            ids.Sort(StringComparer.Ordinal);
            return string.Join(",", ids);
        }

        public void Load(string saved)
        {
            seen.Clear();
            if (string.IsNullOrEmpty(saved)) return;
            // Entries that do not parse or are not defined HintId values are skipped. The queue is
            // left untouched.
            foreach (var part in saved.Split(','))
                if (int.TryParse(part, out int n) && Enum.IsDefined(typeof(HintId), n))
                    seen.Add((HintId)n);
        }

        /// <summary>
        /// Whether it is safe to draw attention to the walls — the one place the
        /// threshold is written down so the scene code and its test cannot disagree on it.
        /// </summary>
        public static bool QuietMoment(bool playing, float secondsSinceScare,
                                       bool figureClose, bool downed)
        {
            // Exactly 12 seconds after a scare already counts as quiet.
            return playing && secondsSinceScare >= AfterScareSeconds && !figureClose && !downed;
        }

        private readonly HashSet<HintId> seen = new HashSet<HintId>();
        private readonly List<HintId> waiting = new List<HintId>();
        public bool On = true;

        // Negative infinity, not zero: the clock can still read 0 when the first card
        // comes up, and it must not wait on a timer that never started.
        private float showingUntil = float.NegativeInfinity;
        private float quietUntil = float.NegativeInfinity;
    }
}
