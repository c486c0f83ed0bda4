using UnityEngine;
using Husk.Core;
using Husk.World;

namespace Husk.Items
{
    /// <summary>What a thing is called, and how it is used.</summary>
    public static class ThingNames
    {
        /// <summary>The four things a food tin can hold.</summary>
        public static readonly string[] Foods = { "Can of beans", "Can of peaches", "Can of corned beef", "Can of soup" };
        /// <summary>
        /// Same order as Foods: index i is the same food in both.
        /// </summary>
        private static readonly string[] FoodWords = { "beans", "peaches", "corned beef", "soup" };

        /// <summary>Set a kind that is not defined, or a sub that does not
        /// fit its kind, back to something that reads.</summary>
        public static void Tidy(ref ThingKind kind, ref int sub)
        {
            // An undefined kind becomes None with sub 0, and nothing further is checked.
            if (!System.Enum.IsDefined(typeof(ThingKind), kind)) { kind = ThingKind.None; sub = 0; return; }
            switch (kind)
            {
                case ThingKind.HouseItem:
                    // The sub must be a defined ItemId, or it falls back to 0.
                    if (!System.Enum.IsDefined(typeof(ItemId), sub)) { sub = 0; }
                    break;
                case ThingKind.Bottle:
                    if (!System.Enum.IsDefined(typeof(BottleKind), sub)) { sub = 0; }
                    break;
                case ThingKind.Food:
                    // Foods and FoodWords share this range.
                    if (sub < 0 || sub >= Foods.Length) { sub = 0; }
                    break;
                default:
                    // Every other kind accepts a sub from 0 to 1024.
                    if (sub < 0 || sub > 1024) { sub = 0; }
                    break;
            }
        }

        public static string Name(BagThing t)
        {
            switch (t.kind)
            {
                case ThingKind.HouseItem: return Capital(ItemName((ItemId)t.sub));
                // Cigarettes are named by the rounded count left.
                case ThingKind.Cigarettes: return ComfortStash.PackText(Mathf.RoundToInt(t.amount));
                case ThingKind.Bottle: return ComfortStash.BottleText(new CarriedBottle((BottleKind)t.sub, t.amount));
                case ThingKind.PlanePart: return Husk.Core.Texts.T(PlaneParts.PartName(t.sub));
                // Sub 1 marks the spare set. Any other sub reads as the plain keys.
                case ThingKind.PlaneKeys: return Husk.Core.Texts.T(t.sub == 1 ? "Spare plane keys" : "Plane keys");
                case ThingKind.Food: return FoodName(t.sub);
                default: return Short(t.kind);
            }
        }

        /// <summary>What a can of this food is called.</summary>
        public static string FoodName(int sub)
            => Husk.Core.Texts.T(Foods[sub >= 0 && sub < Foods.Length ? sub : 0]);
        /// <summary>The food alone, without the can; in English from
        /// <see cref="FoodWordEnglish"/>.</summary>
        public static string FoodWord(int sub) => Husk.Core.Texts.T(FoodWordEnglish(sub));
        public static string FoodWordEnglish(int sub) => FoodWords[sub >= 0 && sub < FoodWords.Length ? sub : 0];

        /// <summary>A label that reads in a list, capitalised like the rest.</summary>
        public static string Label(BagThing t)
        {
            // Unlike Name, cigarettes read by kind here, and a bottle by its kind alone,
            // capitalised before translation.
            switch (t.kind)
            {
                case ThingKind.HouseItem: return Capital(ItemName((ItemId)t.sub));
                case ThingKind.Bottle: return Husk.Core.Texts.T(Capital(ComfortStash.Name((BottleKind)t.sub)));
                case ThingKind.PlanePart: return Husk.Core.Texts.T(PlaneParts.PartName(t.sub));
                case ThingKind.PlaneKeys: return Husk.Core.Texts.T(t.sub == 1 ? "Spare plane keys" : "Plane keys");
                case ThingKind.Food: return FoodName(t.sub);
                default: return Short(t.kind);
            }
        }

        /// <summary>What a kind of thing is called on its own: "Flashlight",
        /// "Batteries".</summary>
        public static string Short(ThingKind kind)
            => Husk.Core.Texts.T(ShortEnglish(kind));
        public static string ShortEnglish(ThingKind kind)
        {
            switch (kind)
            {
                case ThingKind.HouseItem: return "Item";
                case ThingKind.Cigarettes: return "Cigarettes";
                case ThingKind.Bottle: return "Bottle";
                case ThingKind.MedKit: return "Med kit";
                case ThingKind.Food: return "Can of food";
                case ThingKind.Water: return "Canteen of water";
                case ThingKind.Inhaler: return "Inhaler";
                case ThingKind.Flashlight: return "Flashlight";
                case ThingKind.Battery: return "Batteries";
                case ThingKind.Radio: return "Radio";
                case ThingKind.PlanePart: return "Plane part";
                case ThingKind.PlaneSeat: return "Plane seat";
                case ThingKind.Carbide: return "Tin of carbide";
                case ThingKind.PlaneKeys: return "Plane keys";
                case ThingKind.WalkieTalkie: return "Walkie-talkie";
                // Kinds not listed, None among them, fall through here.
                default: return "";
            }
        }

        /// <summary>How the interaction prompt names it: "the flashlight",
        /// "the cigarettes", "the inhaler". Lower-case and built from the same
        /// table the list reads from.</summary>
        public static string The(BagThing t)
        {
            if (t.kind == ThingKind.HouseItem)
            {
                // House items are worded by the catalog instead of Texts. Without one, the English
                // below is used untranslated.
                var game = GameManager.Instance;
                return game != null && game.Catalog != null ? game.Catalog.The((ItemId)t.sub) : "the " + ItemName((ItemId)t.sub);
            }
            return Husk.Core.Texts.T(TheEnglish(t));
        }

        /// <summary>The English of <see cref="The"/>, before translation.</summary>
        public static string TheEnglish(BagThing t)
        {
            if (t.kind == ThingKind.HouseItem) return "the " + ItemName((ItemId)t.sub);
            if (t.kind == ThingKind.Cigarettes) return "the cigarettes";
            if (t.kind == ThingKind.Bottle) return "the " + ComfortStash.Name((BottleKind)t.sub);
            if (t.kind == ThingKind.PlanePart) return "the " + PlaneParts.PartName(t.sub).ToLowerInvariant();
            if (t.kind == ThingKind.PlaneSeat) return "the plane seat";
            if (t.kind == ThingKind.PlaneKeys) return t.sub == 1 ? "the spare plane keys" : "the plane keys";
            // An out-of-range food reads as the first, the same as FoodName.
            if (t.kind == ThingKind.Food) return "the " + Foods[t.sub >= 0 && t.sub < Foods.Length ? t.sub : 0].ToLowerInvariant();
            // Every other kind is its short name lower-cased, for example "the med kit".
            return "the " + ShortEnglish(t.kind).ToLowerInvariant();
        }

        /// <summary>The fill readout: cigarettes say how many are left, a
        /// bottle how full it is, a lamp or a battery a percentage unless it
        /// is a stack, and everything else a count.</summary>
        public static string Figure(BagThing t)
        {
            switch (t.kind)
            {
                case ThingKind.Cigarettes: return Husk.Core.Texts.F("{0} left", Mathf.RoundToInt(t.amount));
                // A bottle at 0.99 or more drops the word " full".
                case ThingKind.Bottle: return Husk.Core.Texts.T(ComfortStash.FillWord(t.amount) + (t.amount >= 0.99f ? "" : " full"));
            }
            // everything but a lamp or its batteries is a count, not a filling
            if (t.kind != ThingKind.Flashlight && t.kind != ThingKind.Battery)
                return ThingStacks.CountFigure(t);
            // Clamped fill as a percentage: 0.456 reads "46 %". A stack of more than one battery
            // reads as a count instead.
            return ThingStacks.Units(t) > 1 && ThingStacks.Stackable(t)
                ? ThingStacks.CountFigure(t)
                : Mathf.RoundToInt(Mathf.Clamp01(t.amount) * 100f) + " %";
        }

        /// <summary>
        /// Plane parts, seats, keys, radios and walkie-talkies have no use here.
        /// </summary>
        public static bool Usable(ThingKind kind)
            => kind == ThingKind.Cigarettes || kind == ThingKind.Bottle || kind == ThingKind.Food
            || kind == ThingKind.Water || kind == ThingKind.Flashlight || kind == ThingKind.Battery
            || kind == ThingKind.MedKit || kind == ThingKind.Inhaler || kind == ThingKind.Carbide;

        public static string UseWord(ThingKind kind) => Husk.Core.Texts.T(UseWordEnglish(kind));
        /// <summary>
        /// Usable kinds without a word of their own, such as MedKit and Inhaler, read "Use".
        /// </summary>
        public static string UseWordEnglish(ThingKind kind)
        {
            switch (kind)
            {
                case ThingKind.Cigarettes: return "Smoke";
                case ThingKind.Bottle: return "Drink";
                case ThingKind.Food: return "Eat";
                case ThingKind.Water: return "Drink";
                case ThingKind.Flashlight: return "Switch";
                case ThingKind.Battery: return "Load";
                case ThingKind.Carbide: return "Fill lamp";
                default: return "Use";
            }
        }

        private static string ItemName(ItemId id)
        {
            var game = GameManager.Instance;
            // Without a catalog the enum name is shown lower-cased.
            return game != null && game.Catalog != null ? game.Catalog.Name(id) : id.ToString().ToLowerInvariant();
        }

        public static string Capital(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
