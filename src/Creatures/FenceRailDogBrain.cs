using System;
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// The timing of the fence rail dog: how long it stands on all fours, how long
    /// and where it stares, whether it charges or slinks off, how long it hides,
    /// and how close a player has to come before it will re-emerge.
    ///
    /// It is a pure state machine with no Unity calls, so the play-test gate can
    /// drive it and check the numbers <see cref="FenceRailDogTuning"/> holds
    /// (docs/TESTING.md).
    ///
    /// Near, out, stare and charge are the owner's 2026-11-19 choices (Core/Hunt):
    /// 26 m "from 20-30 metres away"; looking at it for three seconds makes it
    /// charge instead of fade. The rest are this brain's own defaults until the
    /// owner asks for different ones.
    /// </summary>
    public class FenceRailDogBrain
    {
        readonly FenceRailDogTuning tuning;
        float timer;
        float cooldown;
        float lookedFor;   // how long the player has been seen while standing
        float unseenFor;   // how long since the player looked away while standing
        bool charge;
        float litFor;      // how long a player's flashlight beam has been on it
        float keepAway;    // seconds left of leaving the flashlighted player alone

        public DogState State { get; private set; } = DogState.Lurking;

        public float TimeInState => timer;

        /// <summary>Whether a player's eyes are allowed to rise it now.</summary>
        public bool CanBeSeen => State == DogState.Lurking && cooldown <= 0f;

        /// <summary>The sanity a sighting cost the player this frame, otherwise 0.</summary>
        public float SanityLossNow { get; private set; }

        public bool SanityHitNow => SanityLossNow > 0f;

        /// <summary>How long a seen player has been watching it while it stood staring.</summary>
        public float LookedFor => lookedFor;

        /// <summary>
        /// Whether the current stare will end in a charge (player watched past
        /// <see cref="FenceRailDogTuning.chargeAfterLookSeconds"/>). Owner 2026-11-19.
        /// </summary>
        public bool WillCharge => charge;

        /// <summary>
        /// Tick reads this on every call with dt &gt; 0, so it must not be null. Edits to the asset
        /// apply from the next tick.
        /// </summary>
        public FenceRailDogBrain(FenceRailDogTuning tuning)
        {
            this.tuning = tuning;
        }

        /// <summary>Whether a flashlight beam is currently keeping the dog away.</summary>
        public bool KeepingAway => keepAway > 0f;

        /// <summary>True from the moment a flashlight has driven it off until it next lurks.</summary>
        public bool Fled { get; private set; }

        /// <summary>How long a flashlight's beam has been on it, toward flashlightSeconds.</summary>
        public float LitFor => litFor;

        /// <summary>
        /// Advance one tick.
        /// <paramref name="seen"/>: whether a player's eyes have it, without anything
        /// between. <paramref name="arrived"/>: during a charge or a hide, whether it
        /// has reached the point it was heading for. <paramref name="hunting"/>: the
        /// hunt is on, so it charges instead of staring or hiding. The flashlight
        /// (owner, 2026-11-20) is on the other hand: <paramref name="lit"/>, whether
        /// a player's beam is on it, drives it off like a charge does.
        /// </summary>
        public void Tick(float dt, bool seen, bool arrived, bool hunting = false,
            bool lit = false)
        {
            // Cleared before the dt check, so a loss is reported on exactly one tick, even when
            // the next tick is paused.
            SanityLossNow = 0f;
            // A zero or negative step changes nothing: no timer moves and no state changes.
            if (dt <= 0f)
                return;

            // The countdowns below run every tick in every state, hunt or not. They may go below
            // zero, which is why they are checked with <= 0.
            timer += dt;
            if (cooldown > 0f)
                cooldown -= dt;
            if (keepAway > 0f)
                keepAway -= dt;
            if (huntWait > 0f)
                huntWait -= dt;

            // Owner 2026-11-20: the flashlight drives it off. The beam seeing it
            // builds the hold; letting it slip off it fades the hold. Checked before
            // the hunt, so a lit dog is driven off a charge too.
            litFor = lit
                ? litFor + dt
                : Math.Max(0f, litFor - dt * tuning.flashlightSlipFade);
            // A dog that is already hiding after a flee is left alone, so a beam held on it cannot
            // restart the keep-away. A dog hiding after an ordinary charge can still be driven
            // off, which resets its timer and sets Fled.
            if (litFor >= tuning.flashlightSeconds
                && (State != DogState.Hiding || !Fled))
            {
                // Turning the flashlight off then does not let it straight back.
                litFor = 0f;
                Fled = true;
                charge = false;
                keepAway = tuning.flashlightAwaySeconds;
                Enter(DogState.Hiding);
                // Returning here skips both the hunt and the state switch on the tick it flees.
                return;
            }

            // The hunt (owner, 2026-11-20): charges instead of its old loop.
            if (hunting && keepAway <= 0f)
            {
                HuntTick(arrived);
                return;
            }

            switch (State)
            {
                case DogState.Lurking:
                    // A sighting counts only when both the cooldown and the keep-away are over.
                    // Fled is cleared only here or when a hunt charge starts.
                    if (seen && cooldown <= 0f && keepAway <= 0f)
                    {
                        Enter(DogState.Rising);
                        lookedFor = 0f;
                        unseenFor = 0f;
                        charge = false;
                        Fled = false;
                    }
                    break;

                case DogState.Rising:
                case DogState.Staring:
                    // lookedFor adds up across glances. A look-away shorter than lookAwaySeconds
                    // does not reset it, but any sighting resets unseenFor.
                    if (seen) { lookedFor += dt; unseenFor = 0f; }
                    else      { unseenFor += dt; }

                    // Owner 2026-11-19: looking away for about half a second makes
                    // it drop and slink off, whatever it was doing (no charge).
                    if (unseenFor >= tuning.lookAwaySeconds)
                    {
                        charge = false;
                        Enter(DogState.Dropping);
                        break;
                    }

                    if (State == DogState.Rising)
                    {
                        if (timer >= tuning.riseSeconds)
                        {
                            Enter(DogState.Staring);
                            // The sighting's sanity is paid once, on the tick the rise finishes.
                            SanityLossNow = tuning.sanityLoss;
                        }
                    }
                    else
                    {
                        // lookedFor includes the rise, but timer counts only the stare. With rise
                        // 1 s and charge 3 s, a steady watcher triggers the charge 2 s into the
                        // stare.
                        if (lookedFor >= tuning.chargeAfterLookSeconds)
                        {
                            // Held its gaze long enough: it charges, and the
                            // player pays for it (owner, 2026-11-19).
                            charge = true;
                            Enter(DogState.Dropping);
                            // Paid on top of the sighting loss, so by default a held gaze costs 15
                            // + 15 = 30.
                            SanityLossNow = tuning.chargeSanityLoss;
                        }
                        else if (timer >= tuning.stareSeconds)
                        {
                            // Gone unseen (or seen less than the charge threshold):
                            // it stands and slinks off to hide instead.
                            charge = false;
                            Enter(DogState.Dropping);
                        }
                    }
                    break;

                case DogState.Dropping:
                    if (timer >= tuning.dropSeconds)
                        Enter(charge ? DogState.Charging : DogState.Hiding);
                    break;

                case DogState.Charging:
                    if (arrived || timer >= tuning.maxChargeSeconds)
                        Enter(DogState.Hiding);
                    break;

                case DogState.Hiding:
                    if (arrived || timer >= tuning.maxHideSeconds)
                    {
                        Enter(DogState.Lurking);
                        // The cooldown starts when hiding ends, not at the sighting.
                        cooldown = tuning.cooldownSeconds;
                    }
                    break;
            }
        }

        /// <summary>
        /// While the hunt is on it charges, instead of staring or hiding (owner
        /// 2026-11-20). From any state other than lurking it first drops back to
        /// lurking and charges at once; after a charge it lurks for
        /// <see cref="FenceRailDogTuning.huntChargeEverySeconds"/> before the next.
        /// A charge ends when it reaches the player or after
        /// <see cref="FenceRailDogTuning.maxChargeSeconds"/>.
        /// </summary>
        void HuntTick(bool arrived)
        {
            switch (State)
            {
                case DogState.Lurking:
                case DogState.Rising:
                case DogState.Staring:
                case DogState.Dropping:
                case DogState.Hiding:
                    // Any state other than lurking or charging snaps to lurking with no wait, so
                    // it charges on this same tick.
                    if (State != DogState.Lurking)
                    {
                        Enter(DogState.Lurking);
                        huntWait = 0f;
                    }
                    if (huntWait <= 0f)
                    {
                        charge = true;
                        Fled = false;
                        Enter(DogState.Charging);
                    }
                    break;

                case DogState.Charging:
                    // The hit counts once, on touching, not again while it stands
                    // on the player to knock them over: hold off arriving for a
                    // moment after it starts (4.1 m/s up, so a real hit is later).
                    if ((arrived && timer > 0.4f) || timer >= tuning.maxChargeSeconds)
                    {
                        Enter(DogState.Lurking);
                        huntWait = tuning.huntChargeEverySeconds;
                    }
                    break;
            }
        }

        /// <summary>
        /// Counted down in Tick even outside the hunt, so a wait left over from an earlier hunt
        /// still runs out.
        /// </summary>
        float huntWait;

        void Enter(DogState next)
        {
            State = next;
            // Every per-state limit counts from the moment of entry.
            timer = 0f;
        }

        /// <summary>Stop whatever it is doing and slink off to lurk (dev: a tweak of the tuning).</summary>
        public void Reset()
        {
            // Cooldown, keep-away, hunt wait and Fled are kept as they are.
            Enter(DogState.Lurking);
            SanityLossNow = 0f;
            litFor = 0f;
        }
    }
}
