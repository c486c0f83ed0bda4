using System;
using System.Collections.Generic;
using Husk.Core;

namespace Husk.Net
{
    /// <summary>
    /// Times each player spent in a run and what happened to them in it. A player is given a place the
    /// first time they are seen, in that order, and a rename moves their record across rather than
    /// starting a second one.
    /// </summary>
    public class RunTally
    {
        /// <summary>The longest single step counted as walked. Anything longer is ignored.</summary>
        public const float LongestStep = 3.0f;

        private readonly Dictionary<ulong, Count> counts = new Dictionary<ulong, Count>();
        private readonly List<ulong> order = new List<ulong>();

        /// <summary>Records a player the first time they are seen. One already known only has their
        /// character updated.</summary>
        public void Join(ulong id, int character, float now)
        {
            // A known player keeps their start time and counts. A negative character leaves their
            // old one.
            if (counts.TryGetValue(id, out _)) { SetCharacter(id, character); return; }

            var c = new Count { started = now };
            c.line.id = id;
            c.line.character = character;
            counts[id] = c;
            order.Add(id);
        }

        /// <summary>Whether this player has a record.</summary>
        public bool Has(ulong id) => counts.ContainsKey(id);

        /// <summary>Changes what a known player came as. A negative character is ignored.</summary>
        public void SetCharacter(ulong id, int character)
        {
            if (character >= 0 && counts.TryGetValue(id, out var c)) c.line.character = character;
        }

        /// <summary>Moves a player's record to a new id, keeping its place in the order. Nothing is moved
        /// onto an id that already has a record.</summary>
        public void Rename(ulong from, ulong to)
        {
            if (from == to) return;
            if (!counts.TryGetValue(from, out var c)) return;
            // Guarded rather than trusted, so a caller that got that wrong can cost a name and nothing more.
            if (counts.ContainsKey(to)) return;
            counts.Remove(from);
            c.line.id = to;
            counts[to] = c;
            // The record keeps its position, so the end screen order does not change on a rename.
            order[order.IndexOf(from)] = to;
        }

        public void Downed(ulong id, DeathCause cause, float now)
        {
            if (!counts.TryGetValue(id, out var c)) return;
            int i = (int)cause;
            // A cause outside the known range counts for nothing.
            if (i >= 0 && i < c.line.downs.Length) c.line.downs[i]++;

            // Remembered so a player still down at the end is timed to when they went down.
            c.down = true;
            c.lastDownedAt = now;
        }

        public void Up(ulong id)
        {
            // Clearing the flag times them to Ended or the end of the run instead.
            if (counts.TryGetValue(id, out var c)) c.down = false;
        }

        // Counted for the helper who did the reviving.
        public void Revived(ulong helper)
        {
            if (counts.TryGetValue(helper, out var c)) c.line.revives++;
        }

        public void ItemFound(ulong id)
        {
            if (counts.TryGetValue(id, out var c)) c.line.items++;
        }

        public void PartFitted(ulong id)
        {
            if (counts.TryGetValue(id, out var c)) c.line.parts++;
        }

        /// <summary>What the gambling shop left somebody with, in cents, and that it was played at all.</summary>
        public void Gambled(ulong id, int cents)
        {
            if (!counts.TryGetValue(id, out var c)) return;
            // Replaced, not added to: the last result reported is the one shown.
            c.line.winnings = cents;
            c.line.played = true;
        }

        /// <summary>Adds a step to somebody's distance. A step that is not positive, longer than
        /// LongestStep or NaN is dropped, so it cannot poison the total.</summary>
        public void Walked(ulong id, float metres)
        {
            // NaN fails both comparisons, so it needs its own test. Infinity is caught as too
            // long.
            if (metres <= 0f || metres > LongestStep || float.IsNaN(metres)) return;
            if (counts.TryGetValue(id, out var c)) c.line.metres += metres;
        }

        /// <summary>Stops somebody's clock without forgetting them. Only the first time counts.</summary>
        public void Ended(ulong id, float now)
        {
            // A negative endedAt means the clock is still running.
            if (counts.TryGetValue(id, out var c) && c.endedAt < 0f) c.endedAt = now;
        }

        /// <summary>How each one ended the run — by the state they are in when it does. A player with
        /// no state is counted as having left.</summary>
        public RunSummary Build(float now, Func<ulong, RunPlayerState?> stateOf)
        {
            var summary = new RunSummary();
            foreach (var id in order)
            {
                var c = counts[id];
                // With no stateOf, every player ends as Left.
                var state = stateOf?.Invoke(id);
                // The same Line object the tally holds, so Build also sets end and seconds on the
                // record itself.
                var line = c.line;
                line.end = !state.HasValue ? RunSummary.End.Left
                    : state == RunPlayerState.Escaped ? RunSummary.End.Escaped
                    : state == RunPlayerState.LeftBehind ? RunSummary.End.LeftBehind
                    : state == RunPlayerState.Downed ? RunSummary.End.Downed
                    : RunSummary.End.Up;

                // Somebody down is timed to the moment they went down.
                float stop = c.down ? c.lastDownedAt
                    : c.endedAt >= 0f ? c.endedAt   // their clock was stopped, so it ends there
                    : now;                          // otherwise they are counted to the end
                // Never negative, even if now comes before the start.
                line.seconds = Math.Max(0f, stop - c.started);
                summary.Lines.Add(line);
            }
            return summary;
        }

        private class Count
        {
            public float started, lastDownedAt;
            public bool down;
            public RunSummary.Line line = new RunSummary.Line();
            public float endedAt = -1f;
        }
    }
}
