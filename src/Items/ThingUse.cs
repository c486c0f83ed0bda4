/*
 * Decides whether the held thing can be used, how long it takes, what it restores, and what is
 * left of it afterwards. Plan checks the thing's kind and, for some kinds, its amount, the bag or
 * the holder. It returns a UsePlan that is either refused with a line to show, or carries timings
 * and restores read from ThingTuning and ComfortTuning. After gives the thing once a planned use
 * has finished, ActionFor names the hand action to play during the use, and Drain runs a charge
 * down over time.
 */
using UnityEngine;
using Husk.Core;
using Husk.World;

namespace Husk.Items
{
    /// <summary>The plan for using what you hold, or why not</summary>
    public struct UsePlan
    {
        /// <summary>
        /// When ok is false, line holds the reason and the other amounts stay zero.
        /// </summary>
        public bool ok;
        public string line;
        public float seconds;
        /// <summary>
        /// These hold restores as shares of each bar, copied from tuning. A use that does not touch
        /// a bar leaves its field at 0.
        /// </summary>
        public float sanity;
        public float health;
        public float stamina;
        /// <summary>The flashlight the batteries are put in, or -1</summary>
        public int flashlightSlot;
        /// <summary>Carbide added to the lamp, 0 to 1 (instead of batteries)</summary>
        public float lampFuel;

        /// <summary>
        /// Every refusal sets flashlightSlot to -1 because the int default of 0 would name the
        /// bag's first slot. The successful plans below set it the same way, except for batteries.
        /// </summary>
        public static UsePlan No(string why) => new UsePlan { ok = false, line = why, flashlightSlot = -1 };
    }

    /// <summary>
    /// Using a thing you hold: cigarettes and a bottle lift sanity, the kit
    /// heals, food heals too, water and the inhaler build stamina back, loading the batteries
    /// fills the flashlight and carbide fills the lamp.
    /// </summary>
    public static class ThingUse
    {
        public static UsePlan Plan(BagThing thing, string characterId, string who, Bag bag,
                                   ThingTuning things, ComfortTuning comforts,
                                   bool mad = false)
        {
            // The mad check runs before the kind switch, so cigarettes and bottles are refused
            // even when they are full.
            if (mad && (thing.kind == ThingKind.Cigarettes || thing.kind == ThingKind.Bottle))
                return UsePlan.No("Only a friend's cigarette or drink can reach Logan now.");
            switch (thing.kind)
            {
                case ThingKind.Cigarettes:
                    // Cigarettes count whole units, and anything below 0.5 counts as none. This
                    // matches After, which rounds and keeps the pack only at 0.5 or more.
                    if (thing.amount < 0.5f) return UsePlan.No("The pack is empty.");
                    return new UsePlan { ok = true, line = Texts.F("{0} lights a cigarette...", who),
                        seconds = comforts.useSeconds, sanity = comforts.cigaretteRestores,
                        flashlightSlot = -1 };
                case ThingKind.Bottle:
                    // The 0.001 cutoff matches After, which turns a bottle at or below 0.001 into
                    // nothing.
                    if (thing.amount <= 0.001f) return UsePlan.No("The bottle is empty.");
                    return new UsePlan { ok = true, line = Texts.F("{0} takes a drink...", who),
                        seconds = comforts.useSeconds, sanity = comforts.drinkRestores,
                        flashlightSlot = -1 };
                case ThingKind.MedKit:
                    // A value of 1 restores the whole bar, so a med kit fills both health and
                    // stamina completely.
                    return new UsePlan { ok = true, line = Texts.F("{0} opens the med kit...", who),
                        seconds = things.medKitSeconds, health = 1f, stamina = 1f, flashlightSlot = -1 };
                case ThingKind.Food:
                    // The food line is built from the thing's sub value: "the " plus its English
                    // word goes through Texts.T and is then placed into the sentence.
                    return new UsePlan { ok = true,
                        line = Texts.F("{0} eats {1}...", who, Texts.T("the " + ThingNames.FoodWordEnglish(thing.sub))),
                        seconds = things.foodSeconds, health = things.foodHealth, flashlightSlot = -1 };
                case ThingKind.Water:
                    return new UsePlan { ok = true, line = Texts.F("{0} drinks some water...", who),
                        seconds = things.waterSeconds, stamina = things.waterStamina, flashlightSlot = -1 };
                case ThingKind.Inhaler:
                    return new UsePlan { ok = true, line = Texts.F("{0} takes a puff of the inhaler...", who),
                        seconds = things.inhalerSeconds, stamina = things.inhalerStamina, flashlightSlot = -1 };
                case ThingKind.Battery:
                {
                    // A missing bag counts as having no flashlight. The slot index Find returns
                    // goes into the plan, so the batteries charge that flashlight.
                    int fl = bag != null ? bag.Find(ThingKind.Flashlight, -1) : -1;
                    if (fl < 0) return UsePlan.No("No flashlight to put them in.");
                    return new UsePlan { ok = true, line = Texts.F("{0} puts the batteries in the flashlight...", who),
                        seconds = things.batterySeconds, flashlightSlot = fl };
                }
                case ThingKind.Carbide:
                {
                    // Only the character whose id equals HeadLamp.Wearer can use carbide. A null
                    // id gets a line naming Raggy, and any other holder gets their own name.
                    if (characterId != HeadLamp.Wearer)
                        return UsePlan.No(characterId == null ? Texts.T("Only Raggy has a lamp to fill.")
                            : Texts.F("{0} has no lamp to fill.", who));
                    if (thing.amount <= 0.001f) return UsePlan.No("The tin is empty.");
                    // The fuel added is the tin's amount capped at 1. A tin at 0.6 adds 0.6, and
                    // one at 1.4 adds 1.
                    return new UsePlan { ok = true, line = Texts.F("{0} fills the lamp with carbide...", who),
                        seconds = things.carbideSeconds, lampFuel = Mathf.Min(1f, thing.amount), flashlightSlot = -1 };
                }
                case ThingKind.Flashlight:
                    // The refusal line is empty, so trying to use a flashlight shows no message.
                    return UsePlan.No("");
                case ThingKind.None:
                    return UsePlan.No("Nothing in your hand.");
                default:
                    return UsePlan.No(Texts.F("Nothing to do with {0} here.", ThingNames.The(thing)));
            }
        }

        /// <summary>What the thing is now once this use is finished</summary>
        public static BagThing After(BagThing thing, ComfortTuning comforts)
        {
            switch (thing.kind)
            {
                case ThingKind.Cigarettes:
                    // For example, 3.2 rounds to 3 and becomes 2. A pack at 1 becomes 0 and turns
                    // into nothing.
                    thing.amount = Mathf.Round(thing.amount) - 1f;  // counts down; the next still lights
                    return thing.amount >= 0.5f ? thing : BagThing.Nothing;
                case ThingKind.Bottle:
                    // With drinkFraction 0.25, a bottle at 0.3 keeps 0.05, while one at 0.2 is
                    // clamped to 0 and returns nothing.
                    thing.amount = Mathf.Max(0f, thing.amount - comforts.drinkFraction);
                    return thing.amount > 0.001f ? thing : BagThing.Nothing;
                case ThingKind.Flashlight:
                    return thing;
                default:
                    // This branch covers the med kit, food, water, inhaler, batteries and carbide.
                    // An uncounted or unstackable thing, or the last unit of a stack, is used up
                    // entirely; otherwise the stack loses one unit.
                    if (!ThingStacks.Counted(thing.kind) || !ThingStacks.Stackable(thing) || ThingStacks.Units(thing) <= 1)
                        return BagThing.Nothing;
                    return ThingStacks.WithUnits(thing, ThingStacks.Units(thing) - 1);
            }
        }

        /// <summary>Your own hands do all of these</summary>
        public static PlayerAction ActionFor(ThingKind kind)
        {
            switch (kind)
            {
                case ThingKind.Cigarettes: return PlayerAction.Smoking;
                case ThingKind.Bottle: return PlayerAction.Drinking;
                case ThingKind.MedKit: return PlayerAction.MedKit;
                case ThingKind.Food: return PlayerAction.Eating;
                case ThingKind.Water: return PlayerAction.DrinkingWater;
                case ThingKind.Inhaler: return PlayerAction.Inhaler;
                case ThingKind.Battery: return PlayerAction.LoadingBatteries;
                case ThingKind.Carbide: return PlayerAction.FuellingLamp;
                // The flashlight, None and any other kind get no hand action, matching the
                // refusals in Plan.
                default: return PlayerAction.None;
            }
        }

        /// <summary>What is left of a charge after this many seconds of use</summary>
        public static float Drain(float charge, float seconds, float secondsPerCharge)
        {
            // The divisor is floored at 1, so zero or negative tuning cannot divide by zero, and
            // the result is floored at 0. For example, charge 1 over 60 seconds with 300 seconds
            // per charge leaves 1 − 60/300 = 0.8.
            return Mathf.Max(0f, charge - seconds / Mathf.Max(1f, secondsPerCharge));
        }
    }
}
