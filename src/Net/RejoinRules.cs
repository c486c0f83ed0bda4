using System;
using System.Collections.Generic;

namespace Husk.Net
{
    /// <summary>
    /// Who may come back into a game that is still going: only the players who started it, and not
    /// those who already got out. Kept apart from the part that holds the places so it can be tested.
    /// </summary>
    /// <typeparam name="TPlace">What a kept place holds.</typeparam>
    public class RejoinRules<TPlace>
    {
        public const string JustEnded = "That game has just ended. The lobby opens in a few seconds...";
        public const string NotAStarter = "A game has already started on that server. Only the players who started it can come back in. Try again when it is over.";
        public const string AlreadyOut = "You already got out of that game. Wait for the others to finish, then join the next one.";
        public const string StillClosing = "Your last connection to that game is still open. Closing it and getting you back in...";
        public const string TakenOver = "You joined this game again from another start of HUSK, so this one has been closed.";

        private readonly HashSet<string> starters = new HashSet<string>();
        private readonly Dictionary<string, TPlace> kept = new Dictionary<string, TPlace>();
        private readonly HashSet<string> gotOut = new HashSet<string>();

        public bool RunGoing { get; private set; }
        public int KeptCount => kept.Count;
        public int StarterCount => starters.Count;

        /// <summary>
        /// Clears everything left from the last game. A null or empty token never becomes a
        /// starter.
        /// </summary>
        public void Begin(IEnumerable<string> tokens)
        {
            starters.Clear();
            kept.Clear();
            gotOut.Clear();
            foreach (string t in tokens)
                if (!string.IsNullOrEmpty(t)) starters.Add(t);
            RunGoing = true;
        }

        /// <summary>
        /// With RunGoing false, Keep refuses every token until the next Begin.
        /// </summary>
        public void End()
        {
            starters.Clear();
            kept.Clear();
            gotOut.Clear();
            RunGoing = false;
        }

        /// <summary>The places kept for players who are away.</summary>
        public IEnumerable<TPlace> Kept => kept.Values;

        /// <summary>Counts one more token as one of the players who started the game.</summary>
        public void AddStarter(string token)
        {
            if (!string.IsNullOrEmpty(token)) starters.Add(token);
        }

        public bool IsStarter(string token) => !string.IsNullOrEmpty(token) && starters.Contains(token);

        public bool HasPlace(string token) => !string.IsNullOrEmpty(token) && kept.ContainsKey(token);

        /// <summary>
        /// Refused when no game is going, for a non-starter, or for someone who got out. Keeping
        /// again for the same token replaces the earlier place.
        /// </summary>
        public bool Keep(string token, TPlace place)
        {
            if (!RunGoing || !IsStarter(token) || gotOut.Contains(token)) return false;
            kept[token] = place;
            return true;
        }

        /// <summary>
        /// Their kept place goes too, so TryPeek and TryTake fail for them from now on, and Keep
        /// refuses them.
        /// </summary>
        public void GotOut(string token)
        {
            if (string.IsNullOrEmpty(token)) return;
            gotOut.Add(token);
            kept.Remove(token);
        }

        public bool TryPeek(string token, out TPlace place)
        {
            place = default;
            return !string.IsNullOrEmpty(token) && kept.TryGetValue(token, out place);
        }

        /// <summary>
        /// The place is removed as it is taken, so a second take for the same token fails.
        /// </summary>
        public bool TryTake(string token, out TPlace place)
        {
            place = default;
            if (string.IsNullOrEmpty(token) || !kept.TryGetValue(token, out place)) return false;
            kept.Remove(token);
            return true;
        }

        /// <summary>Why somebody with this token cannot come back, or null when they can.</summary>
        public string WhyNotBack(string token, bool inUse, bool runOver = false)
        {
            // The order matters. A player who got out is told so rather than told their connection
            // is closing. A starter with no kept place gets NotAStarter at the end.
            if (runOver) return JustEnded;
            if (!IsStarter(token)) return NotAStarter;
            if (gotOut.Contains(token)) return AlreadyOut;
            if (inUse) return StillClosing;
            if (!kept.ContainsKey(token)) return NotAStarter;
            return null;
        }
    }
}
