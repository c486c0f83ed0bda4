using System;
using Husk.Core;
using UnityEngine;

namespace Husk.Figure
{
    /// <summary>
    /// Where the thing is and what it does about it. Pure logic: no scene, no timers from
    /// Unity, so the playtest balance can be reworked without touching it.
    /// </summary>
    public class FigureBrain
    {
        public FigurePhase Phase { get; private set; } = FigurePhase.Dormant;

        /// <summary>How many approaches it has made this night.</summary>
        public int Approaches { get; private set; }

        private readonly FigureTuning tuning;
        private readonly System.Random random;
        private readonly int totalItems;
        private float timer;
        private float hunted;
        private float noRoute;
        private float unseen;
        private bool hiding;
        private float fleeing;

        /// <summary>Seconds left on the Away clock after a summon.</summary>
        public const float SummonedAwaySeconds = 4f;

        public FigureBrain(FigureTuning tuning, int totalItems, System.Random random)
        {
            this.tuning = tuning;
            this.totalItems = totalItems;
            this.random = random;
        }

        /// <param name="items">How many items have been found.</param>
        /// <param name="distance">Straight-line metres from the thing to the player.</param>
        /// <param name="canReachPlayer">Is there a route through rooms between them.</param>
        /// <param name="lighterLit">Is the lighter in flame.</param>
        public void Tick(float dt, int items, float distance, bool canReachPlayer, bool lighterLit, bool canSeePlayer = true, bool arrived = false)
        {
            switch (Phase)
            {
                case FigurePhase.Dormant:
                    if (tuning.Appears(items)) StartApproach();
                    break;

                case FigurePhase.Approaching:
                    // Any tick with a route resets this. Only more than 5 seconds in a row without
                    // one sends it away.
                    noRoute = canReachPlayer ? 0f : noRoute + dt;
                    if (noRoute > 5f) { GoAway(items); break; }

                    if (tuning.CanCatch(items))
                    {
                        // hunted is not reset on leaving range; it adds up over the whole approach
                        // and only clears in StartApproach. It never builds while Hunt.IsOn.
                        if (lighterLit && distance <= tuning.huntCountsWithin && !Hunt.IsOn) hunted += dt;
                        if (hunted >= tuning.huntSeconds) { GoAway(items); break; }
                    }
                    else if ((distance <= tuning.StandOff(items) + 0.3f && canSeePlayer) || (arrived && canSeePlayer))
                    {
                        Phase = FigurePhase.Watching;
                        timer = Between(tuning.watchSeconds.x, tuning.watchSeconds.y);
                        unseen = 0f;
                    }
                    else if (arrived || distance <= tuning.standOffMinimum + 0.5f)
                    {
                        // Close or arrived but unable to see the player for more than 6 seconds in
                        // a row, it gives up.
                        unseen += dt;
                        if (unseen > 6f) { GoAway(items); break; }
                    }
                    else
                    {
                        unseen = 0f;
                    }
                    break;

                case FigurePhase.Watching:
                    timer -= dt;
                    // A new approach from Watching counts in Approaches and clears all counters.
                    if (tuning.CanCatch(items)) { StartApproach(); break; }
                    if (distance > tuning.StandOff(items) + 2.5f) { Phase = FigurePhase.Approaching; break; }
                    if (timer <= 0f) { GoAway(items); break; }
                    unseen = canSeePlayer ? 0f : unseen + dt;
                    if (unseen > 2f) { Phase = FigurePhase.Approaching; unseen = 0f; break; }
                    break;

                case FigurePhase.Away:
                    // During a hunt this caps the wait at huntAwaySeconds every tick, so the wait
                    // can only shrink.
                    if (Hunt.IsOn) timer = Math.Min(timer, tuning.huntAwaySeconds);
                    timer -= dt;
                    if (timer <= 0f) StartApproach();
                    break;

                case FigurePhase.Burned:
                    fleeing += dt;
                    // After 20 seconds of fleeing it counts as hidden, even if ReachedHidingPlace
                    // is never called.
                    if (fleeing > 20f) hiding = true; // it has reached its shelter somewhere
                    if (Hunt.IsOn) timer = Math.Min(timer, tuning.huntBurnedAwaySeconds);
                    // The burned countdown stays frozen until it is hiding.
                    if (hiding) timer -= dt;
                    if (timer <= 0f) StartApproach();
                    break;
            }
        }

        /// <summary>Fire: the flame has found it. Opens the burned re-appear window; never while
        /// Dormant.</summary>
        public void Burn()
        {
            if (Phase == FigurePhase.Dormant) return;
            Phase = FigurePhase.Burned;
            timer = Hunt.IsOn ? tuning.huntBurnedAwaySeconds : tuning.burnedAwaySeconds; // hunt
            hiding = false; // the flame chases it from its shelter too (lit burn)
            fleeing = 0f;
        }

        /// <summary>The hider has completed its run to the shelter. Only while hiding does the burned
        /// countdown run. No effect outside the Burned phase.</summary>
        public void ReachedHidingPlace()
        {
            if (Phase == FigurePhase.Burned) hiding = true;
        }

        /// <summary>Send it away, onto the Away clock, rather than into an approach. No effect while
        /// it is Dormant.</summary>
        public void Leave(int items)
        {
            if (Phase != FigurePhase.Dormant) GoAway(items);
        }

        /// <summary>Ask it back soon by cutting the Away clock down to <see cref="SummonedAwaySeconds"/>.
        /// Returns whether the clock was cut; no effect outside the Away phase or when it is due sooner anyway.</summary>
        public bool Summon()
        {
            if (Phase != FigurePhase.Away) return false;
            // A summon only ever shortens the wait, never lengthens it.
            if (timer <= SummonedAwaySeconds) return false;
            timer = SummonedAwaySeconds;
            return true;
        }

        public bool IsAfterPlayer => Phase == FigurePhase.Approaching || Phase == FigurePhase.Watching;

        private void StartApproach()
        {
            Phase = FigurePhase.Approaching;
            hunted = 0f;
            noRoute = 0f;
            unseen = 0f;
            Approaches++;
        }

        private void GoAway(int items)
        {
            Phase = FigurePhase.Away;
            timer = tuning.AwayTime(items, totalItems);
        }

        /// <summary>
        /// Returns a value from a up to, but not including, b.
        /// </summary>
        private float Between(float a, float b) => a + (float)random.NextDouble() * (b - a);
    }
}
