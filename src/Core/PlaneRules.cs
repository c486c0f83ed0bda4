using System;
using System.Collections.Generic;

namespace Husk.Core
{
    /// <summary>
    /// The plane's rules with Unity's rigidbodies and actions taken away, so a
    /// test can drive whole games. The host owns the real object and runs these.
    ///
    /// Finish is split into parts and seats. Every part and at least one seat
    /// are needed to repair, and the number of seats sets the repair time.
    /// </summary>
    public sealed class PlaneRules
    {
        public const int TotalSeats = 4;
        /// <summary>
        /// ulong.MaxValue is reserved for "no one" and cannot stand for a player.
        /// </summary>
        public const ulong Nobody = ulong.MaxValue;

        readonly bool[] parts;

        public PlaneRules(int partsNeeded = 0)
        {
            // A negative count gives a plane with no parts.
            parts = new bool[Math.Max(0, partsNeeded)];
        }

        /// <summary>Who is holding the repair, or Nobody.</summary>
        public ulong Repairer { get; private set; } = Nobody;

        public int PartsNeeded => parts.Length;

        public int PartsFitted
        {
            get { int n = 0; foreach (var p in parts) if (p) n++; return n; }
        }

        /// <summary>
        /// True from the start when no parts are needed.
        /// </summary>
        public bool AllPartsOn => PartsFitted >= PartsNeeded;

        public int SeatsFound { get; private set; }

        public bool HasPart(int part) => part >= 0 && part < parts.Length && parts[part];

        public bool FitPart(int part)
        {
            // Refuses duplicates, indices out of range and any part after the repair.
            if (part < 0 || part >= parts.Length || parts[part] || IsRepaired) return false;
            parts[part] = true;
            CheckHunt();
            return true;
        }

        public bool FitSeat()
        {
            // At most TotalSeats seats can be found.
            if (SeatsFound >= TotalSeats) return false;
            SeatsFound++;
            return true;
        }

        /// <summary>The hunt starts once this many parts are fitted.</summary>
        public const int HuntAfterParts = 8;

        /// <summary>
        /// The eighth part starts the hunt, or the last one when fewer are
        /// needed. A plane that needs no parts never starts it.
        /// </summary>
        public int PartsForTheHunt => Math.Min(HuntAfterParts, parts.Length);

        public bool HuntStarted { get; private set; }

        void CheckHunt()
        {
            // With 12 parts the hunt starts on the 8th, with 5 on the 5th. Nothing here sets
            // HuntStarted back to false.
            if (parts.Length != 0 && PartsFitted >= PartsForTheHunt) HuntStarted = true;
        }

        public bool FindSeat() => FitSeat();

        public bool ReadyToRepair => AllPartsOn && SeatsFound >= 1;
        public bool IsRepaired { get; private set; }
        public bool CanFly => IsRepaired && SeatsFound >= 1;

        /// <summary>Time held on the console while it is being fixed.</summary>
        public float RepairHeld { get; private set; }

        /// <summary>0..1, for the progress bar shown to everyone.</summary>
        public float RepairProgress(float[] secondsBySeats)
            => IsRepaired ? 1f : Clamp01(RepairHeld / Math.Max(0.01f, RepairSeconds(SeatsFound, secondsBySeats)));

        public static float RepairSeconds(int seats, float[] secondsBySeats)
        {
            // Infinity means the hold can never complete.
            if (seats <= 0 || secondsBySeats == null || secondsBySeats.Length == 0) return float.PositiveInfinity;
            // Seat counts past the table use its last entry: {30, 20, 15} with 4 seats gives 15 s.
            return Math.Max(0.01f, secondsBySeats[Math.Min(seats, secondsBySeats.Length) - 1]);
        }

        public bool HoldRepair(ulong who, float seconds, float[] secondsBySeats)
        {
            if (IsRepaired || !ReadyToRepair) return false;
            // Only one player repairs at a time; others are refused until StopRepair.
            if (Repairer != Nobody && Repairer != who) return false;
            Repairer = who;
            RepairHeld += Math.Max(0, seconds);
            // The target is read again on each call, so a seat found mid-hold changes it.
            if (RepairHeld < RepairSeconds(SeatsFound, secondsBySeats)) return false;
            IsRepaired = true;
            Repairer = Nobody;
            RepairHeld = 0;
            return true;
        }

        /// <summary>Letting go loses the time held so far.</summary>
        public bool StopRepair(ulong who)
        {
            if (Repairer == Nobody || Repairer != who) return false;
            Repairer = Nobody;
            RepairHeld = 0;
            return true;
        }

        readonly List<ulong> aboard = new List<ulong>();
        public IReadOnlyList<ulong> Aboard => aboard;
        public int SeatsLeft => CanFly ? Math.Max(0, SeatsFound - aboard.Count) : 0;

        public bool IsAboard(ulong who) => aboard.Contains(who);

        public bool Board(ulong who)
        {
            // No boarding twice, and no more players aboard than seats found.
            if (!CanFly || aboard.Contains(who) || aboard.Count >= SeatsFound) return false;
            aboard.Add(who);
            return true;
        }

        public bool LeavePlane(ulong who) => aboard.Remove(who);

        /// <summary>Takes off once every seat is full or nobody else is waiting.
        /// The win sequence calls this each frame, so it has to say "not yet"
        /// as often as it says "go".</summary>
        public bool ShouldTakeOff(int waitingUp, bool keysAboard = true)
            => keysAboard && CanFly && aboard.Count > 0 && (aboard.Count >= SeatsFound || waitingUp <= 0);

        public bool CanLeaveNow(ulong who, bool hasKeys) => hasKeys && CanFly && aboard.Contains(who);

        /// <summary>The first player aboard who has the keys, or Nobody.</summary>
        public ulong Pilot(Func<ulong, bool> hasKeys)
        {
            // Boarding order decides the pilot.
            foreach (ulong m in aboard)
                if (hasKeys != null && hasKeys(m)) return m;
            return Nobody;
        }

        public int PlacesFor(int playersUp) => CanFly ? Math.Min(SeatsFound, Math.Max(0, playersUp)) : 0;

        public bool EveryoneFits(int playersUp) => CanFly && SeatsFound >= playersUp;

        /// <summary>Opposite of EveryoneFits: the plane can fly but has fewer
        /// seats than players.</summary>
        public bool LeavesSomeoneBehind(int playersUp) => CanFly && SeatsFound < playersUp;

        /// <summary>Every part on, at least one seat, and repaired.</summary>
        public void RepairAtOnce()
        {
            for (int i = 0; i < parts.Length; i++) parts[i] = true;
            if (SeatsFound == 0) SeatsFound = 1;
            CheckHunt();
            IsRepaired = true; Repairer = Nobody; RepairHeld = 0;
        }

        /// <summary>Copies the host's state, for a client that should show the
        /// same plane without running its own rules.</summary>
        public void SetFromServer(bool[] fitted, int seats, bool repaired, ulong repairer,
                                  float held, IList<ulong> inside)
        {
            // Entries missing from fitted count as not fitted; extra entries are ignored.
            for (int i = 0; i < parts.Length; i++)
                parts[i] = fitted != null && i < fitted.Length && fitted[i];
            // Clamped to 0..TotalSeats, whatever the host sends.
            SeatsFound = Math.Max(0, Math.Min(TotalSeats, seats));
            CheckHunt();
            IsRepaired = repaired; Repairer = repairer; RepairHeld = Math.Max(0, held);
            aboard.Clear();
            if (inside != null) aboard.AddRange(inside);
        }

        /// <summary>
        /// A copy, so callers cannot change the rules' own array.
        /// </summary>
        public bool[] FittedParts() => (bool[])parts.Clone();
        static float Clamp01(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }
}
