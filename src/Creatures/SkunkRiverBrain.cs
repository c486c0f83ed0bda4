using System.Collections.Generic;
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// The skunk river otter's brain. It stays under water, arrives at places quietly, breaks
    /// the surface where someone is, closes on them when there is land to do it on, bites,
    /// goes back, and sinks.
    ///
    /// It only decides; the scene moves the body toward <see cref="Goal"/> at <see cref="Speed"/>
    /// and reacts to the one-tick flags.
    /// </summary>
    public class SkunkRiverBrain
    {
        public RiverState State { get; private set; } = RiverState.Submerged;

        /// <summary>Time spent in the current state. The scene reads it for the emerge and sink
        /// arcs, so those follow this rather than a frame counter.</summary>
        public float TimeInState => timer;

        /// <summary>Where it wants to be this frame. The scene moves toward this, flat.</summary>
        public Vector2 Goal { get; private set; }

        /// <summary>How fast to move toward the goal. Zero when showing, charging, being scared,
        /// or deciding what to do next.</summary>
        public float Speed { get; private set; }

        /// <summary>The player it is on — showing for if the state is a show, closing on if it is
        /// a chase. <see cref="Nobody"/> for nobody.</summary>
        public ulong Target { get; private set; } = Nobody;

        /// <summary>The spot it came out at. Set when it surfaces at a place, -1 otherwise.</summary>
        public int Spot { get; private set; } = -1;

        /// <summary>Nobody.</summary>
        public const ulong Nobody = ulong.MaxValue;

        /// <summary>Still under water and waiting before it shows again. The scheduler holds off
        /// spotting somewhere new until this is false.</summary>
        public bool Resting => cooldown > 0 || keepAway > 0;

        /// <summary>Off being burned at, for a while.</summary>
        public bool KeptAwayByFire => keepAway > 0;

        /// <summary>True while most of it is under the top of the water.</summary>
        public bool InTheWater => State == RiverState.Submerged || State == RiverState.Surfacing
                                  || State == RiverState.Diving || State == RiverState.ClimbingOut;

        /// <summary>True while you cannot see it.</summary>
        public bool Hidden => State == RiverState.Submerged;

        /// <summary>True on the tick it starts coming out somewhere.</summary>
        public bool Surfaced { get; private set; }

        /// <summary>True on the tick it starts going onto the bank.</summary>
        public bool ClimbStarted { get; private set; }

        /// <summary>True on the tick it starts a bite.</summary>
        public bool StrikeStarted { get; private set; }

        /// <summary>If not <see cref="Nobody"/>, the player to deal <see cref="BitDamage"/> to
        /// this tick. Only the host acts on it.</summary>
        public ulong Bit { get; private set; } = Nobody;

        /// <summary>The damage for that bite — the daytime kind, or the heavier one mid-hunt.</summary>
        public float BitDamage { get; private set; }

        /// <summary>True on the tick it gets burned and has to go under.</summary>
        public bool Flinched { get; private set; }
        
        /// <summary>True on the tick it gets back to the edge and goes under of its own accord.
        /// Same effect as the burning, but a different sound.</summary>
        public bool Dove { get; private set; }

        readonly SkunkRiverTuning tuning;
        float timer, cooldown, keepAway;

        /// <summary>Waiting for the bite to come out before starting the next one.</summary>
        float strikeWait;

        /// <summary>How long someone has been holding a burning light near it while it is above
        /// water.</summary>
        float fireFor;

        /// <summary>Whether THIS strike has bitten already. One bite per strike, however long the
        /// strike runs, and closing on the same player after one does not count as a new strike.</summary>
        bool bitThisStrike;

        /// <summary>When the strike it is doing right now began. The chase clock carries on from
        /// here once the strike ends.</summary>
        float strikeFrom;

        /// <summary>How long the way back may take before it goes under where it is. The way
        /// out is much longer than the way in, and a player on the far side is not a reason to
        /// turn back — but it is not a run either.</summary>
        float returnAllowed;

        public SkunkRiverBrain(SkunkRiverTuning tuning) { this.tuning = tuning; }

        /// <summary>Feed it a tick.</summary>
        /// <param name="dt">Seconds.</param>
        /// <param name="me">Its ground position now.</param>
        /// <param name="players">Where everyone is. May be null or empty.</param>
        /// <param name="hunting">Whether this is a hunt — it comes for anyone on dry land, takes
        /// far more, and goes where the chasing goes.</param>
        /// <param name="arrived">True when its body has reached <see cref="Goal"/>.</param>
        public void Tick(float dt, Vector3 me, IList<RiverPlayer> players, bool hunting, bool arrived)
        {
            // The one-tick flags and the bite are cleared before the dt check, so a zero or
            // negative tick still ends them and never repeats a bite.
            Surfaced = ClimbStarted = StrikeStarted = Flinched = Dove = false;
            ScareOf = Nobody;
            Bit = Nobody;
            BitDamage = 0f;
            // A tick with no time passing changes nothing else: timers, fire exposure and state
            // stay as they were.
            if (dt <= 0f) return;

            timer += dt;
            if (cooldown > 0) cooldown -= dt;
            if (keepAway > 0) keepAway -= dt;
            if (strikeWait > 0) strikeWait -= dt;

            bool burning = false;
            // Any player's burning flag counts, wherever that player stands; no distance is
            // checked here.
            if (players != null) foreach (var p in players) burning |= p.burning;

            bool exposed = State == RiverState.Surfacing || State == RiverState.ClimbingOut
                           || State == RiverState.Chasing || State == RiverState.Striking;
            // Exposure must be unbroken. A single tick without fire, or spent under water, resets
            // it to zero.
            fireFor = burning && exposed ? fireFor + dt : 0f;
            if (fireFor >= tuning.fireSeconds)
            {
                fireFor = 0f;
                keepAway = tuning.fireAwaySeconds;
                // Burned while only surfacing, it skips the flinch and goes straight under.
                // keepAway is already set, so Resting stays true until both timers run out.
                if (State == RiverState.Surfacing) { GoUnder(hunting); return; }
                Flinched = true;
                Enter(RiverState.Flinching);
                Speed = 0f;
                return;
            }

            switch (State)
            {
                case RiverState.Submerged: Lurk(me, players, hunting); break;
                case RiverState.Surfacing: Surface(players, hunting); break;

                case RiverState.ClimbingOut:
                    // ClimbingOut always lasts a fixed 2.1 seconds, whatever the tuning.
                    Speed = 0f; // It has stopped in the water: that is what "being on the bank" looks like.
                    if (timer >= SkunkRiverClips.ClimbSeconds)
                    {
                        // And comes straight on at whoever it came out for, rather than standing
                        // there.
                        Enter(RiverState.Chasing);
                        // Chase runs on the same tick, so there is no tick with no goal and zero
                        // speed between climbing out and chasing.
                        Chase(me, players, hunting);
                    }
                    break;

                case RiverState.Chasing: Chase(me, players, hunting); break;
                case RiverState.Striking: Strike(me, players, hunting); break;

                case RiverState.Flinching:
                    Speed = 0f;
                    if (timer >= tuning.flinchSeconds) StartReturn(me);
                    break;

                case RiverState.Returning: Return(me, arrived); break;

                case RiverState.Diving:
                    Speed = 0f;
                    if (timer >= tuning.diveSeconds) GoUnder(hunting);
                    break;
            }
        }

        void Enter(RiverState next) { State = next; timer = 0f; }

        //
        // The states. Each decides what to do and whether to leave, and leaves by calling Enter
        // or a neighbour's Enter — never by reaching into the timer directly.
        //

        void Lurk(Vector3 me, IList<RiverPlayer> players, bool hunting)
        {
            Target = Nobody;

            // Resting blocks any new surfacing, so a dive or a burn always leads to a wait. found
            // and foundSpot are assigned by whichever finder runs.
            if (!Resting && (hunting ? FindPrey(players, out var found, out int foundSpot)
                                     : FindWaker(players, out found, out foundSpot)))
            {
                Target = found.id;
                Spot = foundSpot;
                Surfaced = true;
                ScareOf = found.id;
                Goal = SkunkRiverPlaces.Spots[foundSpot].water;
                Speed = 0f;
                Enter(RiverState.Surfacing);
                return;
            }

            // Otherwise it drifts under water toward the spot nearest whoever is close to the river.
            if (NearestByTheRiver(me, players, tuning.followDistance, out var near))
            {
                // If no spot is found, the previous Goal is kept while it still moves at submerged
                // speed.
                int s = SkunkRiverPlaces.NearestSpot(near.feet);
                if (s >= 0) Goal = SkunkRiverPlaces.Spots[s].water;
                Speed = tuning.submergedSpeed;
            }
            else Speed = 0f;
        }

        /// <summary>The standing player who is inside a spot's trigger and closest to it.</summary>
        static bool FindWaker(IList<RiverPlayer> players, out RiverPlayer who, out int spot)
        {
            who = default; spot = -1;
            if (players == null) return false;
            float best = float.MaxValue;
            foreach (var p in players)
            {
                if (!p.up) continue;
                int s = SkunkRiverPlaces.SpotTriggeredBy(p.feet);
                if (s < 0) continue;
                float d = Vector2.Distance(SkunkRiverPlaces.Spots[s].trigger,
                                           new Vector2(p.feet.x, p.feet.z));
                // Each standing player is measured against the trigger of the spot they set off.
                // The closest wins, and on a tie the earlier player in the list is kept.
                if (d < best) { best = d; who = p; spot = s; }
            }
            return spot >= 0;
        }

        /// <summary>
        /// A prey for the hunt — anyone standing up who is not asking to be left alone and is
        /// not in the cabin. There is no fire gate here: a hunt is pressure, and a torch is not
        /// a refusal to play.
        /// </summary>
        bool FindPrey(IList<RiverPlayer> players, out RiverPlayer who, out int spot)
        {
            who = default; spot = -1;
            if (players == null) return false;
            // Only players within huntNoticeDistance of the river count. Because equal distances
            // are not skipped, a later player on a tie replaces an earlier one.
            float best = tuning.huntNoticeDistance;
            foreach (var p in players)
            {
                if (!p.up || p.shaded) continue;
                if (World.HouseZone.IsNear(p.feet)) continue;
                float d = SkunkRiverPlaces.FromRiver(p.feet);
                if (d > best) continue;
                best = d; who = p; spot = SkunkRiverPlaces.NearestSpot(p.feet);
            }
            // The result follows the spot of the last player chosen, so a chosen player with no
            // nearest spot gives false.
            return spot >= 0;
        }

        void Surface(IList<RiverPlayer> players, bool hunting)
        {
            Speed = 0f;
            // If whoever it was has gone (left, or died), do not sit at the surface for them.
            if (!Find(players, Target, out var p) || !p.up)
            {
                GoUnder(hunting);
                return;
            }
            // Spot was set by Lurk when it surfaced, so it is valid here.
            if (timer < tuning.surfaceSeconds) return;
            Goal = SkunkRiverPlaces.Spots[Spot].bank;
            ClimbStarted = true;
            Enter(RiverState.ClimbingOut);
        }

        void Chase(Vector3 me, IList<RiverPlayer> players, bool hunting)
        {
            float give = hunting ? tuning.huntGiveUpDistance : tuning.giveUpDistance;

            // Outside a hunt, the target is lost by distance from the river. During a hunt it is
            // lost by distance from the creature, by being shaded, or by being near the house.
            if (!Find(players, Target, out var p) || !p.up
                || (hunting
                    ? p.shaded || World.HouseZone.IsNear(p.feet) || Flat(me, p.feet) > tuning.huntChaseDistance
                    : SkunkRiverPlaces.FromRiver(p.feet) > give))
            {
                // Lost them. Take the nearest one still fair game rather than walking home.
                if (NearestUp(me, players, tuning.retargetDistance, out var near)
                    && (hunting
                        ? !near.shaded && !World.HouseZone.IsNear(near.feet)
                        : SkunkRiverPlaces.FromRiver(near.feet) <= give))
                {
                    Target = near.id;
                    p = near;
                }
                else { StartReturn(me); return; }
            }

            // The conditional binds looser than ||, so during a hunt only the time limit ends the
            // chase. Outside a hunt, land distance and x below 121 also end it.
            if (hunting
                    ? timer > tuning.huntMaxChaseSeconds
                    : timer > tuning.maxChaseSeconds
                      || SkunkRiverPlaces.FromRiver(me) > tuning.maxLandDistance
                      || me.x < SkunkRiverPlaces.ZoneWestEdge)
            {
                StartReturn(me);
                return;
            }

            // Close on them, flat. Once it is in reach it strikes.
            Goal = new Vector2(p.feet.x, p.feet.z);
            Speed = hunting ? tuning.huntSpeed : tuning.chargeSpeed;
            // strikeWait keeps it closing without biting until the gap after the last strike has
            // run out.
            if (Flat(me, p.feet) <= tuning.biteReach && strikeWait <= 0f)
            {
                // The flag is cleared only here, so each new strike gets exactly one bite.
                bitThisStrike = false;
                StrikeStarted = true;
                Speed = 0f;
                strikeFrom = timer;
                Enter(RiverState.Striking);
            }
        }

        void Strike(Vector3 me, IList<RiverPlayer> players, bool hunting)
        {
            Speed = 0f;
            Find(players, Target, out var p);
            // If the target has gone, Find leaves id as Nobody, and Goal keeps its last value.
            if (p.id == Target) Goal = new Vector2(p.feet.x, p.feet.z);

            // One bite per strike, wherever they stand inside reach. A second bite for closing
            // half a second later is what made it read as a beating.
            if (!bitThisStrike && timer >= SkunkRiverClips.BiteSeconds)
            {
                bitThisStrike = true;
                // Whoever it is on now still standing: the bite is for being caught in the act,
                // not for having been the target.
                if (p.id == Target && p.up && Flat(me, p.feet) <= tuning.biteReach + 0.6f)
                {
                    Bit = p.id;
                    BitDamage = hunting ? tuning.huntBiteDamage : tuning.biteDamage;
                }
            }

            if (timer >= tuning.strikeSeconds)
            {
                // A new bite comes after a gap, not straight away.
                strikeWait = hunting ? tuning.huntStrikeGapSeconds : tuning.strikeGapSeconds;
                // The strike time is left off the chase clock. For example, a strike that begins 3
                // seconds into the chase and runs 1 second resumes the chase at 3, not 4.
                float restored = strikeFrom; // The chase clock carries on from where the strike began.
                Enter(RiverState.Chasing);
                timer = restored;
            }
        }

        void StartReturn(Vector3 me)
        {
            Target = Nobody;
            Goal = SkunkRiverPlaces.EdgeBeside(me);
            // Allow the fixed time plus however long the way back takes at the return pace.
            returnAllowed = tuning.maxReturnSeconds + SkunkRiverPlaces.FromRiver(me) / Mathf.Max(0.5f, tuning.chargeSpeed * 0.8f);
            Enter(RiverState.Returning);
            // While kept away by fire it runs back at 1.2 times charge speed; otherwise it goes at
            // 0.8.
            Speed = KeptAwayByFire ? tuning.chargeSpeed * 1.2f : tuning.chargeSpeed * 0.8f;
        }

        void Return(Vector3 me, bool arrived)
        {
            // Aim each tick at the part of the edge straight out from where it is now, so a player
            // who stands between it and the edge does not put it under where the edge was.
            Goal = SkunkRiverPlaces.EdgeBeside(me);
            Speed = KeptAwayByFire ? tuning.chargeSpeed * 1.2f : tuning.chargeSpeed * 0.8f;

            // Any one of these ends the return: the body reports arrival, it is within 1.6 of the
            // edge, or the allowance has run out.
            if (arrived || Flat(me, new Vector3(Goal.x, 0, Goal.y)) <= 1.6f || timer >= returnAllowed)
            {
                Dove = true;
                Goal = SkunkRiverPlaces.WaterBeside(me);
                Speed = 0f;
                Enter(RiverState.Diving);
            }
        }

        void GoUnder(bool hunting)
        {
            Target = Nobody;
            Speed = 0f;
            // Max keeps a longer cooldown that is still running from being cut short.
            cooldown = Mathf.Max(cooldown, hunting ? tuning.huntCooldownSeconds : tuning.cooldownSeconds);
            Enter(RiverState.Submerged);
        }

        /// <summary>
        /// The player it came up for, on the tick it surfaces. <see cref="Nobody"/> otherwise.
        /// </summary>
        public ulong ScareOf { get; private set; } = Nobody;

        /// <summary>Back under water with nobody to go after.</summary>
        public void Reset()
        {
            // cooldown, keepAway and strikeWait are left as they are, so it can still be Resting
            // after a Reset.
            Target = Nobody;
            Speed = 0f;
            fireFor = 0f;
            Enter(RiverState.Submerged);
        }

        /// <summary>
        /// A player's id has changed. Walk the renaming through here so a handover cannot leave
        /// Target pointing at nobody.
        /// </summary>
        public void Renamed(ulong from, ulong to)
        {
            // A rename from Nobody is ignored, so it cannot give a target to a creature that has
            // none.
            if (from != Nobody && Target == from) Target = to;
        }

        /// <summary>The body could not get onto land: go under where it is.</summary>
        public void CouldNotLand(bool hunting) { GoUnder(hunting); }

        static float Flat(Vector3 a, Vector3 b)
        {
            // Heights are dropped, so reach and every distance are measured on the ground plane.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        static bool Find(IList<RiverPlayer> players, ulong id, out RiverPlayer found)
        {
            found = default;
            // id is set to Nobody on failure so callers can test p.id == Target after Find returns
            // false.
            found.id = Nobody;
            if (players == null || id == Nobody) return false;
            foreach (var p in players)
            {
                if (p.id == id) { found = p; return true; }
            }
            return false;
        }

        static bool NearestUp(Vector3 me, IList<RiverPlayer> players, float within, out RiverPlayer nearest)
        {
            nearest = default;
            bool any = false;
            // within is inclusive; a player at exactly that distance still counts.
            float best = within;
            if (players == null) return false;
            foreach (var p in players)
            {
                if (!p.up) continue;
                float d = Flat(me, p.feet);
                if (d <= best) { best = d; nearest = p; any = true; }
            }
            return any;
        }

        static bool NearestByTheRiver(Vector3 me, IList<RiverPlayer> players, float within, out RiverPlayer nearest)
        {
            nearest = default;
            bool any = false;
            float best = float.MaxValue;
            if (players == null) return false;
            foreach (var p in players)
            {
                // within limits distance from the river; the choice among those who pass is by
                // distance from the creature.
                if (!p.up || SkunkRiverPlaces.FromRiver(p.feet) > within) continue;
                float d = Flat(me, p.feet);
                if (d < best) { best = d; nearest = p; any = true; }
            }
            return any;
        }
    }
}
