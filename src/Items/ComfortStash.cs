using System;
using System.Collections.Generic;
using UnityEngine;
using Husk.Core;

namespace Husk.Items
{
    /// <summary>One bottle of drink — which kind, and how full it is.</summary>
    [Serializable]
    public struct CarriedBottle
    {
        public BottleKind kind;
        /// <summary>From 1 (full) down to nothing.</summary>
        public float fill;
        public CarriedBottle(BottleKind kind, float fill) { this.kind = kind; this.fill = fill; }
    }

    /// <summary>
    /// Packs of cigarettes and bottles of drink, held until there is somewhere to use them.
    ///
    /// They are kept in a bag. A pack is one thing here no matter how many are in it, a
    /// bottle one thing no matter how full; the indexes through PackSlot and BottleSlot
    /// are the bag's slots.
    /// </summary>
    public class ComfortStash
    {
        readonly Bag bag;

        public ComfortStash() : this(new Bag(Bag.DefaultSpaces)) { }
        /// <summary>
        /// A null bag gets a fresh twelve-space bag of its own, not Bag.Mine.
        /// </summary>
        public ComfortStash(Bag bag) { this.bag = bag ?? new Bag(Bag.DefaultSpaces); }

        /// <summary>The stash over one's own bag.</summary>
        public static ComfortStash Mine => new ComfortStash(Bag.Mine);

        /// <summary>A new carrying set for a new run.</summary>
        public static void StartNewRun() => Bag.StartNewRun();

        /// <summary>The bag, for anything outside this that asks how full it is or
        /// where it stands.</summary>
        public Bag Bag => bag;

        /// <summary>How many cigarettes are left in each pack, in the bag's order.</summary>
        public IReadOnlyList<int> Packs
        {
            get
            {
                var packs = new List<int>();
                // Amounts are floats; each pack reports the nearest whole count.
                foreach (int slot in Slots(ThingKind.Cigarettes)) packs.Add(Mathf.RoundToInt(bag[slot].amount));
                return packs;
            }
        }

        public IReadOnlyList<CarriedBottle> Bottles
        {
            get
            {
                var bottles = new List<CarriedBottle>();
                foreach (int slot in Slots(ThingKind.Bottle)) bottles.Add(new CarriedBottle((BottleKind)bag[slot].sub, bag[slot].amount));
                return bottles;
            }
        }

        public int Cigarettes { get { int n = 0; foreach (int c in Packs) n += c; return n; } }
        /// <summary>
        /// Below 0.001 a bottle counts as empty, the same line AddBottle and TakeDrink draw.
        /// </summary>
        public bool HasDrink { get { foreach (var b in Bottles) if (b.fill > 0.001f) return true; return false; } }
        public bool IsEmpty => Cigarettes == 0 && !HasDrink;

        /// <summary>Adds a pack with at least one cigarette in it; false if it is empty
        /// or the bag has no room.</summary>
        public bool AddPack(int cigarettes)
            => cigarettes > 0 && bag.Add(BagThing.Pack(cigarettes)) >= 0;

        public bool AddBottle(BottleKind kind, float fill)
            => fill > 0.001f && bag.Add(BagThing.OfBottle(kind, fill)) >= 0;

        /// <summary>
        /// One cigarette out of the emptiest pack that still has one. False if there
        /// are none.
        /// </summary>
        public bool TakeCigarette()
        {
            int best = -1;
            foreach (int slot in Slots(ThingKind.Cigarettes))
                if (bag[slot].amount >= 0.5f && (best < 0 || bag[slot].amount < bag[best].amount)) best = slot;
            if (best < 0) return false;
            // Rounded before one is taken, so an amount of 2.6 becomes 2.
            bag.SetAmount(best, Mathf.Round(bag[best].amount) - 1f);
            return true;
        }

        /// <summary>
        /// Drinks from the emptiest bottle that has anything left in it, or nothing if
        /// there's none at all left. <paramref name="kind"/> says what it was, so the
        /// caller can size the effect to it.
        /// </summary>
        public bool TakeDrink(float fraction, out BottleKind kind)
        {
            // Only meaningful when this returns true.
            kind = BottleKind.Whisky;
            int best = -1;
            foreach (int slot in Slots(ThingKind.Bottle))
                if (bag[slot].amount > 0.001f && (best < 0 || bag[slot].amount < bag[best].amount)) best = slot;
            if (best < 0) return false;
            kind = (BottleKind)bag[best].sub;
            // Never below zero: a quarter left with a fraction of 0.5 leaves 0.
            bag.SetAmount(best, Mathf.Max(0, bag[best].amount - fraction));
            return true;
        }

        /// <summary>
        /// Hands the cigarettes, the drinks or both to another's stash, until the other
        /// bag is full.
        /// </summary>
        public void GiveTo(ComfortStash other, bool cigarettes, bool drinks)
        {
            foreach (var kind in new[] { ThingKind.Cigarettes, ThingKind.Bottle })
            {
                if (kind == ThingKind.Cigarettes ? !cigarettes : !drinks) continue;
                foreach (int slot in Slots(kind))
                {
                    // A full bag stops the whole hand-over, drinks included.
                    if (other.bag.IsFull) return;
                    other.bag.Add(bag.Take(slot));
                }
            }
        }

        /// <summary>Removes packs and bottles by their indices in Packs and Bottles, as
        /// those stood before anything was removed.</summary>
        public void Remove(IEnumerable<int> packIndices, IEnumerable<int> bottleIndices)
        {
            // Both lists are taken before anything is removed, so the indices refer to the lists
            // as they stood.
            var packSlots = Slots(ThingKind.Cigarettes);
            var bottleSlots = Slots(ThingKind.Bottle);
            foreach (int i in packIndices) if (i >= 0 && i < packSlots.Count) bag.Take(packSlots[i]);
            foreach (int i in bottleIndices) if (i >= 0 && i < bottleSlots.Count) bag.Take(bottleSlots[i]);
        }

        /// <summary>Where a pack or bottle of this stash's lists sits in its bag, or -1.
        /// </summary>
        public int PackSlot(int index)
        {
            var slots = Slots(ThingKind.Cigarettes);
            return index < 0 || index >= slots.Count ? -1 : slots[index];
        }

        public int BottleSlot(int index)
        {
            var slots = Slots(ThingKind.Bottle);
            return index < 0 || index >= slots.Count ? -1 : slots[index];
        }

        /// <summary>Where within a bag a kind of thing sits, in the bag's own order.</summary>
        List<int> Slots(ThingKind kind)
        {
            var slots = new List<int>();
            // In the bag's slot order, so Packs and Bottles follow wherever things sit in it.
            for (int i = 0; i < bag.Spaces; i++) if (bag[i].kind == kind) slots.Add(i);
            return slots;
        }

        public static string PackText(int cigarettes) => Texts.F("Cigarettes ({0})", cigarettes);
        public static string BottleText(CarriedBottle b)
        {
            // Name always returns a non-empty word, so there is a first letter to capitalise.
            string what = char.ToUpperInvariant(Name(b.kind)[0]) + Name(b.kind).Substring(1);
            return Texts.T(what + ", " + FillWord(b.fill) + (b.fill >= 0.99f ? "" : " full"));
        }

        /// <summary>How full a bottle is, in quarters.</summary>
        public static string FillWord(float fill) => fill >= 0.99f ? "full" : fill >= 0.74f ? "three quarters" : fill >= 0.49f ? "half" : "a quarter";

        public static string Name(BottleKind kind)
        {
            switch (kind)
            {
                case BottleKind.Rum: return "rum";
                case BottleKind.Whisky: return "whisky";
                default: return "tequila";
            }
        }
    }
}
