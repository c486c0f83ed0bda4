using System;
using System.Collections.Generic;

namespace Husk.Core
{
    /// <summary>
    /// Which players the server currently names as seated. A player who
    /// stops being named stays safe for GraceSeconds afterwards, so a short
    /// gap in the server's word does not leave them unprotected.
    /// </summary>
    public static class SafeSeat
    {
        /// <summary>
        /// How long a player stays safe after the server stops naming them
        /// as seated, in seconds.
        /// </summary>
        public static float GraceSeconds = 4f;

        /// <summary>
        /// The clock the grace time is measured with; the game time unless
        /// replaced.
        /// </summary>
        public static Func<float> Clock = () => UnityEngine.Time.time;

        private static readonly HashSet<ulong> seated = new HashSet<ulong>();
        private static readonly Dictionary<ulong, float> graceUntil = new Dictionary<ulong, float>();

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Clear();
        }

        /// <summary>
        /// Whether this player is safe: seated now, or seated until less than
        /// GraceSeconds ago.
        /// </summary>
        public static bool IsSafe(ulong id)
        {
            // With nobody tracked, no lookup is needed.
            if (seated.Count == 0 && graceUntil.Count == 0) return false;
            if (seated.Contains(id)) return true;
            // Grace ends at the until time itself: a player dropped at 10 is safe while the clock
            // reads under 14.
            return graceUntil.TryGetValue(id, out float until) && Clock() < until;
        }

        /// <summary>
        /// Whether the server currently names this player as seated.
        /// </summary>
        public static bool IsSeated(ulong id) { return seated.Contains(id); }

        /// <summary>
        /// true if anyone is seated or still within their grace time.
        /// </summary>
        public static bool Anyone { get { return seated.Count > 0 || graceUntil.Count > 0; } }

        /// <summary>
        /// The live set, not a copy.
        /// </summary>
        public static IEnumerable<ulong> Seated { get { return seated; } }

        /// <summary>
        /// Takes the set the server has just named as seated.
        /// </summary>
        public static void SetSeated(IEnumerable<ulong> now)
        {
            // Copied first: now may be the Seated set itself, which is cleared below.
            var set = new HashSet<ulong>(now);
            float time = Clock();
            // ones that left go on probation, ones that came back are out of it
            foreach (ulong id in seated)
                if (!set.Contains(id)) graceUntil[id] = time + GraceSeconds;
            // Players already in grace keep their time. Only those seated until now got a new one
            // above.
            seated.Clear();
            foreach (ulong id in set)
            {
                seated.Add(id);
                // A player named again loses any grace left.
                graceUntil.Remove(id);
            }
            if (graceUntil.Count > 0)
            {
                // Entries stay until more than a second past their end and are dropped only here.
                // Example: grace until 14 is removed by a call after 15.
                List<ulong> over = null;
                foreach (KeyValuePair<ulong, float> pair in graceUntil)
                    if (pair.Value < time - 1f)               // long since over: no list left forever
                        (over ?? (over = new List<ulong>())).Add(pair.Key);
                if (over != null)
                    foreach (ulong id in over) graceUntil.Remove(id);
            }
        }

        /// <summary>
        /// Forgets everyone, seated or in grace.
        /// </summary>
        public static void Clear()
        {
            seated.Clear();
            graceUntil.Clear();
        }
    }
}
