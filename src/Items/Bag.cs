using System;
using Husk.Core;

namespace Husk.Items
{
    /// <summary>A pack of spaces, and the things inside it. Most things take
    /// one space; a plane part or seat takes as many as the plane tuning says,
    /// and its first space holds it while the others point back there.</summary>
    public class Bag
    {
        public const int DefaultSpaces = 12;
        private BagThing[] slots; // array so it can grow
        // for each space that is part of a larger thing: the slot of its
        // first space. -1 for every other space.
        private int[] partOf;
        /// <summary>The most a bag folds out to.</summary>
        public const int MostSpaces = 64;
        // the spaces the bag was made with, so ShrinkBack and Clear can put
        // the bag back the way it was
        public int BaseSpaces { get; private set; }

        public Bag(int spaces = DefaultSpaces)
        {
            // Zero or fewer spaces still gives one, so both arrays always have at least one entry.
            slots = new BagThing[Math.Max(1, spaces)];
            partOf = new int[slots.Length];
            // A fresh bag has no larger things, so every space starts as -1. A space counts as
            // free only when it is empty and its entry is -1.
            for (int i = 0; i < partOf.Length; i++) partOf[i] = -1;
            // This is the length after the Max, so Bag(0) records one base space.
            BaseSpaces = slots.Length;
        }

        /// <summary>Let the bag fold out as far as a thing needs, up to
        /// <see cref="MostSpaces"/>. Turning it off puts the folds away where
        /// they are free.</summary>
        public bool Unlimited {
            get => unlimited;
            set
            {
                // An unchanged value returns here, so only a real switch to off tries to shrink.
                if (unlimited == value) return;
                unlimited = value;
                // unlimited is already false by now, which matters because ShrinkBack returns at
                // once while it is set.
                if (!value) ShrinkBack(); // and off again puts the folds away if the bag lets it
            }
        }
        private bool unlimited;

        // in ascending steps of four
        private void GrowTo(int spaces)
        {
            // Rounds up to a multiple of four, then caps at MostSpaces. Asking for 13 gives 16, 62
            // gives 64, and 70 gives 64.
            spaces = Math.Min(MostSpaces, (spaces + 3) / 4 * 4);
            // Never shrinks. A request at or below the current length leaves the bag alone.
            if (spaces <= slots.Length) return;
            Resize(spaces);
        }
        private void Resize(int spaces)
        {
            int n = slots.Length;
            Array.Resize(ref slots, spaces);
            Array.Resize(ref partOf, spaces);
            // Array.Resize fills new int entries with 0, which would read as parts of slot 0. New
            // spaces are therefore set to Nothing and -1 explicitly.
            for (int i = n; i < spaces; i++) { slots[i] = BagThing.Nothing; partOf[i] = -1; }
        }
        /// <summary>Put the bag back toward its folded length, dropping only
        /// the free spaces at its end. Nothing is ever taken out by it.</summary>
        public void ShrinkBack()
        {
            if (unlimited) return;
            // Counts back from the end across free spaces only, and never below BaseSpaces. Take a
            // 16-space bag made with 12 whose space 14 is taken: it keeps 15.
            int keep = slots.Length;
            while (keep > BaseSpaces && Free(keep - 1)) keep--;
            if (keep == slots.Length) return;
            Resize(keep);
            // Held must stay inside the arrays, so an index past the new end is dropped.
            if (Held >= keep) Held = -1;
            Touch();
        }
        private int SpacesNeeded(BagThing thing)
        {
            // For stacks, room left in existing stacks counts first, and the rest is rounded up to
            // whole spaces. With a limit of 5, 12 units and a stack of 3 already there: 2 fit, 10
            // are left, so 2 spaces are needed. The result is 0 when existing stacks take
            // everything.
            if (!ThingStacks.Stackable(thing)) return SpacesFor(thing.kind);
            int max = ThingStacks.Limit(thing.kind), left = ThingStacks.Units(thing);
            for (int i = 0; i < slots.Length && left > 0; i++)
                if (ThingStacks.CanCombine(slots[i], thing)) left -= Math.Max(0, max - ThingStacks.Units(slots[i]));
            return left > 0 ? (left + max - 1) / max : 0;
        }

        /// <summary>Every space of the pack. Read this, never a copy of it.</summary>
        public int Spaces => slots.Length;
        /// <summary>
        /// Out-of-range indices, -1 included, read as Nothing instead of throwing. HeldThing relies
        /// on this when nothing is held.
        /// </summary>
        public BagThing this[int slot] => slot >= 0 && slot < slots.Length ? slots[slot] : BagThing.Nothing;

        /// <summary>How many spaces are taken, the parts of larger things
        /// included.</summary>
        public int Count
        {
            // A part space is Nothing in slots, yet still counts as taken through partOf.
            get { int n = 0; for (int i = 0; i < slots.Length; i++) if (!slots[i].IsEmpty || partOf[i] >= 0) n++; return n; }
        }
        /// <summary>How many things are in the pack. One plane part takes
        /// several spaces, and is one thing here.</summary>
        public int Things
        {
            // Only first spaces hold the thing, so each larger thing counts once.
            get { int n = 0; foreach (var t in slots) if (!t.IsEmpty) n++; return n; }
        }

        /// <summary>Whether a space is one of another thing's parts rather than
        /// a thing itself, and is shown as part of it.</summary>
        public bool IsFiller(int slot) => slot >= 0 && slot < slots.Length && partOf[slot] >= 0;
        /// <summary>The space a thing's parts begin at, or -1 for a space that
        /// has nothing in it.</summary>
        public int HeadOf(int slot)
        {
            if (slot < 0 || slot >= slots.Length) return -1;
            // A part space answers with its first space, and a free space answers with -1.
            if (partOf[slot] >= 0) return partOf[slot];
            return slots[slot].IsEmpty ? -1 : slot;
        }

        /// <summary>How many spaces a thing takes. Plane parts and seats take
        /// what the plane tuning says, at least one; everything else one.</summary>
        public static int SpacesFor(ThingKind kind) =>
            kind == ThingKind.PlanePart || kind == ThingKind.PlaneSeat
                ? Math.Max(1, Husk.World.PlaneTuning.Load().bagSpaces) : 1;
        /// <summary>Whether <see cref="Hold"/> will ever take a thing out in
        /// the hand. Never plane parts or seats.</summary>
        public static bool CanHold(ThingKind kind) =>
            kind != ThingKind.PlanePart && kind != ThingKind.PlaneSeat && kind != ThingKind.None;
        /// <summary>Whether a thing can go in the pack, enough spaces being
        /// free for however many it takes. An unlimited pack counts the spaces
        /// it could still fold out to.</summary>
        public bool HasRoomFor(BagThing thing)
        {
            // Nothing never fits, so Add(Nothing) returns -1.
            if (thing.IsEmpty) return false;
            int need = SpacesNeeded(thing);
            // need can be 0 when open stacks absorb every unit, so this passes even in a full bag.
            if (FreeSpaces >= need) return true;
            return unlimited && FreeSpaces + (MostSpaces - slots.Length) >= need;
        }
        /// <summary>True when no thing at all will go in.</summary>
        public bool IsFull => Count >= slots.Length;
        /// <summary>
        /// Part spaces count as taken, so a three-space plane part uses three of these.
        /// </summary>
        public int FreeSpaces => slots.Length - Count;

        /// <summary>The slot held out in the hand, -1 when the bag is away.</summary>
        public int Held { get; private set; } = -1;
        public BagThing HeldThing => this[Held];
        /// <summary>True when something is out in the hand.</summary>
        public bool Holding => Held >= 0;

        /// <summary>Put a thing in. Returns the slot it went into, or -1 when
        /// there is no room for it.</summary>
        public int Add(BagThing thing)
        {
            if (!HasRoomFor(thing)) return -1;
            // folding out makes room by exactly what is missing
            if (unlimited && FreeSpaces < SpacesNeeded(thing)) GrowTo(slots.Length + SpacesNeeded(thing) - FreeSpaces);
            // Any folding out has already happened above, so AddToStacks and the loop below see
            // the new free spaces. A full 12-space bag needing 3 grows to 16.
            if (ThingStacks.Stackable(thing)) return AddToStacks(thing);
            int n = SpacesFor(thing.kind);
            // the first space holds the thing; the rest point back to it
            int head = -1;
            // Parts need not sit side by side: the first free spaces in index order are claimed,
            // skipping gaps.
            for (int i = 0; i < slots.Length && n > 0; i++)
                if (Free(i))
                {
                    // The lowest free space becomes the head, so when a thing is added every part
                    // sits at a higher index than its head.
                    if (head < 0) { head = i; slots[i] = thing; }
                    else partOf[i] = head;
                    n--;
                }
            Touch();
            return head;
        }
        private bool Free(int i) => slots[i].IsEmpty && partOf[i] < 0;

        // into the loose stacks first, into free spaces otherwise
        private int AddToStacks(BagThing thing)
        {
            int max = ThingStacks.Limit(thing.kind), left = ThingStacks.Units(thing);
            int placed = -1;
            // Existing stacks are topped up to the limit before any free space is used.
            for (int i = 0; i < slots.Length && left > 0; i++)
            {
                if (!ThingStacks.CanCombine(slots[i], thing)) continue;
                int have = ThingStacks.Units(slots[i]);
                int take = Math.Min(left, max - have);
                // Full or overfull stacks are passed over.
                if (take <= 0) continue;
                slots[i] = ThingStacks.WithUnits(slots[i], have + take); left -= take; placed = i;
            }
            for (int i = 0; i < slots.Length && left > 0; i++)
            {
                if (!Free(i)) continue;
                // Each new stack takes at most the limit. With a limit of 5, 12 units and no open
                // stacks, three spaces get 5, 5 and 2.
                int take = Math.Min(left, max);
                slots[i] = ThingStacks.WithUnits(thing, take); left -= take; placed = i;
            }
            Touch();
            // Returns the last slot that got units, which may be an existing stack instead of a
            // new space.
            return placed;
        }
        /// <summary>Take one thing off a space, leaving the rest of a stack.
        /// Nothing when there is nothing there.</summary>
        public BagThing TakeOne(int slot)
        {
            // A part space resolves to its thing's first space before anything is read.
            slot = HeadOf(slot);
            BagThing t = this[slot];
            if (t.IsEmpty) return t;
            int have = ThingStacks.Units(t), one = ThingStacks.OneOff(t);
            // A stack holding no more than one unit's worth goes out whole through Take, which
            // frees the space and releases the hand.
            if (!ThingStacks.Stackable(t) || have <= one) return Take(slot);
            slots[slot] = ThingStacks.WithUnits(t, have - one); Touch();
            return ThingStacks.WithUnits(t, one);
        }
        /// <summary>Pour one stack into another of the same kind. False when
        /// they are not, or the receiving one is already full: nothing moves
        /// then.</summary>
        public bool Combine(int from, int to)
        {
            // Both ends resolve to first spaces, and a stack never pours into itself.
            from = HeadOf(from); to = HeadOf(to);
            if (from < 0 || to < 0 || from == to || !ThingStacks.CanCombine(slots[to], slots[from])) return false;
            int max = ThingStacks.Limit(slots[to].kind), room = max - ThingStacks.Units(slots[to]);
            int take = Math.Min(ThingStacks.Units(slots[from]), room);
            if (take <= 0) return false;
            slots[to] = ThingStacks.WithUnits(slots[to], ThingStacks.Units(slots[to]) + take);
            // When the whole source pours over it empties, and a hand that held it follows to the
            // receiving stack.
            if (take == ThingStacks.Units(slots[from]))
            {
                slots[from] = BagThing.Nothing;
                if (Held == from) Held = to;
            }
            else slots[from] = ThingStacks.WithUnits(slots[from], ThingStacks.Units(slots[from]) - take);
            Touch(); return true;
        }
        /// <summary>A stack this one would pour into, if any, or -1.</summary>
        public int CombineTarget(int slot)
        {
            slot = HeadOf(slot);
            if (slot < 0) return -1;
            // Returns the first stack in index order that has room. Full ones are skipped.
            for (int i = 0; i < slots.Length; i++)
                if (i != slot && ThingStacks.CanCombine(slots[i], slots[slot]) && ThingStacks.Units(slots[i]) < ThingStacks.Limit(slots[i].kind)) return i;
            return -1;
        }
        /// <summary>Split part of a stack off into the first free space.
        /// The new space, or -1 when there is not one free or the stack
        /// cannot be split.</summary>
        public int Split(int slot)
        {
            slot = HeadOf(slot);
            BagThing t = this[slot];
            int n = ThingStacks.SplitOff(t);
            // SplitOff decides how many units leave. Zero or less means this thing does not split.
            if (n <= 0) return -1;
            for (int i = 0; i < slots.Length; i++)
            {
                // The source changes only once a free space is found, so with none free the stack
                // is untouched.
                if (!Free(i)) continue;
                slots[slot] = ThingStacks.WithUnits(t, ThingStacks.Units(t) - n);
                slots[i] = ThingStacks.WithUnits(t, n); Touch();
                return i;
            }
            return -1;
        }

        /// <summary>Exchange two spaces. False if the target is a part of
        /// another thing, or there is nothing to move.</summary>
        public bool Move(int from, int to)
        {
            if (from < 0 || from >= slots.Length || to < 0 || to >= slots.Length) return false;
            // Moving a part space moves the whole thing: from switches to its first space.
            if (partOf[from] >= 0) from = partOf[from];
            if (from == to || slots[from].IsEmpty) return false;
            // A part of another thing refuses the move. A part of this same thing may be moved
            // onto.
            if (partOf[to] >= 0 && partOf[to] != from) return false;
            bool toPartOfFrom = partOf[to] == from;
            (slots[from], slots[to]) = (slots[to], slots[from]);
            // Moving onto its own part swaps roles: the target becomes the first space and the old
            // first space becomes its part.
            if (toPartOfFrom) { partOf[to] = -1; partOf[from] = to; }
            // any parts of the pair that were chained to the other stay with
            // the thing they were chained to, now that it has moved
            for (int i = 0; i < partOf.Length; i++)
                if (i != from && i != to)
                {
                    // Every other part follows its head to the head's new index.
                    if (partOf[i] == from) partOf[i] = to;
                    else if (partOf[i] == to) partOf[i] = from;
                }
            // The hand follows the thing it held.
            if (Held == from) Held = to; else if (Held == to) Held = from;
            Touch(); return true;
        }

        /// <summary>Empty a space. Returns what was there, or Nothing.
        /// A thing of several spaces frees all of them.</summary>
        public BagThing Take(int slot)
        {
            slot = HeadOf(slot);
            BagThing t = this[slot];
            if (t.IsEmpty) return t;
            slots[slot] = BagThing.Nothing;
            // Every space pointing back at this head is freed along with it.
            for (int i = 0; i < partOf.Length; i++) if (partOf[i] == slot) partOf[i] = -1;
            if (Held == slot) Held = -1;
            Touch();
            return t;
        }
        /// <summary>Set what is left of a thing. Zero, for anything that is
        /// used up when empty, makes the space free.</summary>
        public void SetAmount(int slot, float amount)
        {
            // Works on first spaces only. A part space reads as Nothing and is left alone.
            if (this[slot].IsEmpty) return;
            // The small tolerance lets float leftovers count as empty. Kinds that stay keep their
            // space at zero.
            if (amount <= 0.0001f && UsedUpWhenEmpty(slots[slot].kind)) { Take(slot); return; }
            // Negative amounts are stored as zero.
            slots[slot].amount = UnityEngine.Mathf.Max(0f, amount);
            Touch();
        }

        /// <summary>Reach into the bag and hold a thing.</summary>
        public bool Hold(int slot)
        {
            if (this[slot].IsEmpty || !CanHold(slots[slot].kind)) return false;
            // Holding the same slot again changes nothing and raises no Changed.
            if (Held == slot) return true;
            Held = slot;
            Touch();
            return true;
        }
        /// <summary>Put the one in hand back in the bag.</summary>
        public void PutAway()
        {
            if (Held < 0) return;
            Held = -1;
            Touch();
        }

        /// <summary>First slot holding this thing, or -1.</summary>
        public int Find(ThingKind kind, int sub = -1)
        {
            // Part spaces hold Nothing, so only first spaces are ever found, the lowest index
            // first.
            for (int i = 0; i < slots.Length; i++)
                if (slots[i].kind == kind && (sub < 0 || slots[i].sub == sub)) return i;
            return -1;
        }
        public bool Has(ThingKind kind, int sub = -1) => Find(kind, sub) >= 0;

        /// <summary>Empty the bag entirely, and fold it back to the spaces it
        /// was made with unless it is unlimited.</summary>
        public void Clear()
        {
            // Every space is emptied, folds included. An unlimited bag keeps its length.
            for (int i = 0; i < slots.Length; i++) { slots[i] = BagThing.Nothing; partOf[i] = -1; }
            Held = -1;
            if (!unlimited && slots.Length > BaseSpaces) Resize(BaseSpaces);
            Touch();
        }

        // ---------------------------------------------------------------
        // Between host and client, over a serialised array.
        // ---------------------------------------------------------------

        /// <summary>Kinds, subs, fills and parts for the wire, as flat arrays,
        /// so the serializer does not need to marshal a struct.</summary>
        public void CopyOut(out byte[] kinds, out int[] subs, out float[] amounts, out int[] partOfs)
        {
            // One entry per space. Parts go out as Nothing plus their first-space index.
            kinds = new byte[slots.Length]; subs = new int[slots.Length];
            amounts = new float[slots.Length]; partOfs = new int[slots.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                kinds[i] = (byte)slots[i].kind; subs[i] = slots[i].sub;
                amounts[i] = slots[i].amount; partOfs[i] = partOf[i];
            }
        }
        /// <summary>Replace the contents with what the host sent. False when
        /// the arrays do not fit the bag, which is left as it was.</summary>
        public bool LoadFrom(byte[] kinds, int[] subs, float[] amounts, int[] partOfs)
        {
            if (kinds == null || subs == null || amounts == null || partOfs == null) return false;
            // a pack of another size is taken on, as long as it is no smaller
            // than the bag was made with and no larger than it can fold out to
            if (kinds.Length != slots.Length && kinds.Length >= 1 && kinds.Length <= MostSpaces && kinds.Length >= BaseSpaces)
                Resize(kinds.Length);
            // After any resize above, every array has to match the bag's length exactly.
            if (kinds.Length != slots.Length || subs.Length != slots.Length || amounts.Length != slots.Length
                || partOfs.Length != slots.Length)
                return false;
            // A resize may have cut off the held space.
            if (Held >= slots.Length) Held = -1;
            // The held thing is read before the overwrite so it can be found again afterwards.
            BagThing held = HeldThing;
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = new BagThing((ThingKind)kinds[i], subs[i], amounts[i]);
                // Part indices outside the bag are dropped to -1.
                partOf[i] = partOfs[i] >= 0 && partOfs[i] < slots.Length ? partOfs[i] : -1;
            }
            // the space each of the held things was in may be somewhere else
            // entirely now; follow the thing back if it can be found at all
            if (Held >= 0 && (slots[Held].kind != held.kind || slots[Held].sub != held.sub))
            {
                // Held falls to the first space with the same kind and sub, or stays -1 when there
                // is none.
                Held = -1;
                for (int i = 0; i < slots.Length && !held.IsEmpty; i++)
                    if (slots[i].kind == held.kind && slots[i].sub == held.sub) { Held = i; break; }
            }
            Touch();
            return true;
        }

        /// <summary>Where a repack put a given part, wherever it is now:
        /// <paramref name="slot"/> if it is still there, otherwise anywhere a
        /// part of that kind and identity is. -1 when it is not here at all.</summary>
        public int Locate(int slot, ThingKind kind, int sub)
        {
            int head = HeadOf(slot);
            // The given space is tried first, so of two identical parts the one named stays the
            // answer.
            if (head >= 0 && slots[head].kind == kind && slots[head].sub == sub) return head;
            return Find(kind, sub);
        }

        /// <summary>Whether a thing is gone once the last of it is used.
        /// A flashlight, plane parts, seats and keys stay.</summary>
        public static bool UsedUpWhenEmpty(ThingKind kind) =>
            kind != ThingKind.Flashlight && kind != ThingKind.PlanePart
            && kind != ThingKind.PlaneSeat && kind != ThingKind.PlaneKeys;
        /// <summary>
        /// Version rises before Changed fires, so handlers already see the new value.
        /// </summary>
        private void Touch() { Version++; Changed?.Invoke(); }
        /// <summary>Climbs on every change, so the panel and the readouts
        /// notice without asking.</summary>
        public int Version { get; private set; }
        public event Action Changed;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads on each play, so Mine starts
        /// fresh even when the domain is not reloaded.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Mine = new Bag(DefaultSpaces);

        /// <summary>A fresh pack for a new run, as large as the tuning says.</summary>
        public static void StartNewRun() => Mine = new Bag(ThingTuning.Load().bagSpaces);

        /// <summary>The pack in this run.</summary>
        public static Bag Mine { get; private set; } = new Bag(DefaultSpaces);
    }
}
