using System;
using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// One thing carried in the bag: a kind, a sub-kind and an amount.
    ///
    /// Two things are equal when kind and sub match and their amounts are
    /// approximately the same.
    /// </summary>
    [Serializable]
    public struct BagThing : IEquatable<BagThing>
    {
        public ThingKind kind;
        /// <summary>HouseItem: the item; Bottle: the kind; the rest: unused.</summary>
        public int sub;
        /// <summary>
        /// Bottle: 0..1 fill. Cigarettes: how many are left in the pack. Otherwise 1.
        /// </summary>
        public float amount;

        public BagThing(ThingKind kind, int sub = 0, float amount = 1f)
        {
            this.kind = kind;
            this.sub = sub;
            this.amount = amount;
        }

        /// <summary>
        /// Nothing is the default struct.
        /// </summary>
        public bool IsEmpty => kind == ThingKind.None;

        public static BagThing Nothing => default;

        public static BagThing Item(ItemId id) => new BagThing(ThingKind.HouseItem, (int)id, 1f);

        /// <summary>A pack, with this many cigarettes left in it.</summary>
        public static BagThing Pack(int cigarettes) => new BagThing(ThingKind.Cigarettes, 0, cigarettes);

        /// <summary>
        /// Fill is clamped to 0..1.
        /// </summary>
        public static BagThing OfBottle(BottleKind kind, float fill) =>
            new BagThing(ThingKind.Bottle, (int)kind, Mathf.Clamp01(fill));

        public static BagThing Of(ThingKind kind, float amount = 1f) => new BagThing(kind, 0, amount);

        /// <summary>
        /// Amounts match approximately, so near-equal floats still compare equal.
        /// </summary>
        public bool Equals(BagThing o) => kind == o.kind && sub == o.sub && Mathf.Approximately(amount, o.amount);

        public override bool Equals(object obj) => obj is BagThing o && Equals(o);

        /// <summary>
        /// amount is left out of the hash because equality on it is only approximate; equal things
        /// therefore always hash alike.
        /// </summary>
        public override int GetHashCode() => ((int)kind * 397) ^ sub;

        public override string ToString() => ThingNames.Name(this);
    }
}
