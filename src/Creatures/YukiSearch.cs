using System;
using System.Collections.Generic;
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// Yuki's search. Pressing R opens a chooser over the kinds; pressing R again while it
    /// is open changes the kind. The choice is made once it has been left alone for
    /// chooseSeconds. The lead then goes off to a spot, and the search cooldown starts
    /// when the search ends.
    /// </summary>
    public class YukiSearch
    {
        public enum Press { Opened, NextKind, AlreadyLeading, Resting }

        readonly VDogTuning tuning;
        /// <summary>True while the choice countdown is open.</summary>
        public bool ChooserOpen { get; private set; }
        /// <summary>The kind chosen (or being chosen).</summary>
        public YukiKind Kind { get; private set; }
        /// <summary>True while the lead is searching away from its companion.</summary>
        public bool Leading { get; private set; }
        float lastPress;        // the moment of the latest R press (chooser pick)
        float startedAt;        // the moment this search began (give-up deadline)
        /// <summary>
        /// NegativeInfinity makes CooldownLeft 0 before any search has ended.
        /// </summary>
        float cooldownUntil = float.NegativeInfinity;

        public YukiSearch(VDogTuning tuning) { this.tuning = tuning; }

        /// <summary>Seconds of cooldown left (0 when none).</summary>
        public float CooldownLeft(float now) => Mathf.Max(0f, cooldownUntil - now);

        /// <summary>R pressed: open the chooser, or change its kind while it is open.</summary>
        public Press PressR(float now)
        {
            // Leading is checked first, so a press mid-search reports AlreadyLeading; the cooldown
            // only starts at End.
            if (Leading) return Press.AlreadyLeading;
            if (CooldownLeft(now) > 0f) return Press.Resting;
            // Every accepted press restarts the chooseSeconds wait in ChoiceMade.
            lastPress = now;
            // The first press keeps the previous Kind; only later presses step it.
            if (!ChooserOpen) { ChooserOpen = true; return Press.Opened; }
            Kind = NextKind(Kind);
            return Press.NextKind;
        }

        public static YukiKind NextKind(YukiKind kind)
        {
            // This assumes YukiKind values run 0 to count-1 without gaps; the last kind wraps to
            // the first.
            int count = Enum.GetValues(typeof(YukiKind)).Length;
            return (YukiKind)(((int)kind + 1) % count);
        }

        /// <summary>True when the chooser has been left alone for chooseSeconds.</summary>
        public bool ChoiceMade(float now) => ChooserOpen && now - lastPress >= tuning.chooseSeconds;
        /// <summary>Closes the chooser.</summary>
        public void CloseChooser() { ChooserOpen = false; }

        /// <summary>
        /// There are no checks here: PressR is where leading and cooldown are refused.
        /// </summary>
        public void Begin(float now, YukiKind kind)
        {
            ChooserOpen = false;
            Kind = kind;
            Leading = true;
            startedAt = now;
        }

        /// <summary>The search is over: the cooldown begins.</summary>
        public void End(float now)
        {
            // A second End leaves the cooldown where the first one set it.
            if (!Leading) return;
            Leading = false;
            cooldownUntil = now + tuning.searchCooldownSeconds;
        }

        /// <summary>
        /// The test is strictly over, so at exactly maxLeadSeconds the search still runs.
        /// </summary>
        public bool GivenUp(float now) => Leading && now - startedAt > tuning.maxLeadSeconds;

        public bool Arrived(Vector3 v, Vector3 target)
        {
            // Height is judged apart from the flat distance and must differ by under 2 m.
            float dy = Mathf.Abs(v.y - target.y);      // levels of the same hill count
            var flat = v - target;
            flat.y = 0f;
            return flat.magnitude <= tuning.arrivedDistance && dy < 2f;
        }

        /// <summary>
        /// The lead's pace for the moment: leadSpeed while the companion is within
        /// leadWaitDistance, otherwise it stops and waits.
        /// </summary>
        public float WantedSpeed(float apartFromV)
        {
            return apartFromV > tuning.leadWaitDistance ? 0f : tuning.leadSpeed;
        }

        /// <summary>
        /// The spot the lead searches: tries the nearest of the spots in order, up to
        /// <paramref name="tries"/> of them, until one passes reachable (no check when it
        /// is null). Returns false when none does.
        /// </summary>
        public static bool PickNearest(Vector3 from, IList<Vector3> spots,
                                       Func<Vector3, bool> reachable, out Vector3 target, int tries = 8)
        {
            target = default;
            if (spots == null) return false;
            // This is a copy, so the caller's list keeps its order. List.Sort is unstable, so
            // equal distances come out in no set order.
            var order = new List<Vector3>(spots);
            order.Sort((a, b) => (a - from).sqrMagnitude.CompareTo((b - from).sqrMagnitude));
            // Only the nearest tries spots are tested; an empty list or tries of 0 or less gives
            // false.
            for (int i = 0; i < order.Count && i < tries; i++)
            {
                if (reachable == null || reachable(order[i])) { target = order[i]; return true; }
            }
            return false;
        }
    }
}
