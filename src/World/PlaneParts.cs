using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Husk.World
{
    // The plane's two lists: the parts it needs and the seat zones. Set from the level's markers
    // when it loads, sorted to a fixed order, identical on every client.
    public static class PlaneParts
    {
        /// <summary>
        /// Runs before the first scene loads, so lists from an earlier play session in the editor
        /// never carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            parts.Clear();
            seats.Clear();
        }

        public static void Set(IEnumerable<string> partIds, IEnumerable<string> seatZones)
        {
            // The ordinal sort ignores culture and the order the markers were found in, so index i
            // names the same part on every client. Set keeps duplicates, so callers must pass
            // distinct ids.
            parts.Clear(); parts.AddRange(partIds); parts.Sort(string.CompareOrdinal);
            seats.Clear(); seats.AddRange(seatZones); seats.Sort(string.CompareOrdinal);
        }

        public static IReadOnlyList<string> Ids => parts;
        public static IReadOnlyList<string> SeatZones => seats;

        // A readable name for a part id: '_' becomes a space, and a capital after a non-capital
        // starts a new lower-case word ("ElevatorTrim" -> "Elevator trim"); a run of capitals stays
        // together ("VSI" -> "VSI").
        public static string Pretty(string id)
        {
            // This is also what an out-of-range index gets, since PartId returns "" for it.
            if (string.IsNullOrEmpty(id)) return "Plane part";
            StringBuilder text = new StringBuilder(id.Length + 4);
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                if (c == '_') { text.Append(' '); continue; }
                // A letter after '_' is lower-cased: "Fuel_Pump" -> "Fuel pump".
                if (i > 0 && id[i - 1] == '_') { text.Append(char.ToLowerInvariant(c)); continue; }
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(id[i - 1])) { text.Append(' ').Append(char.ToLowerInvariant(c)); continue; }
                text.Append(i == 0 ? char.ToUpperInvariant(c) : c);
            }
            return text.ToString();
        }

        // The part's id, or "" when the index is out of range.
        public static string PartId(int part) =>
            part < 0 || part >= parts.Count ? "" : parts[part];
        public static string PartName(int part) => Pretty(PartId(part));

        static readonly List<string> parts = new List<string>();
        static readonly List<string> seats = new List<string>();
    }
}
