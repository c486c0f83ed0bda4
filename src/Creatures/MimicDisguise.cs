using System;
using System.Collections.Generic;
using UnityEngine;
using Husk.World;

namespace Husk.Creatures
{
    /// <summary>
    /// A mimic's private mind.
    ///
    /// It is plain code: given what the mimic can see and how long it has been, it says
    /// where it wants to stand, how fast, and whether it is crouching. The body asks this
    /// and walks there the way it walks anywhere else.
    ///
    /// It spends nearly all its time as a player, following one of them from a
    /// little behind, and only occasionally breaks away to do something else for a beat.
    /// </summary>
    public class MimicDisguise
    {
        /// <summary>
        /// Sentinel for "following nobody". Find never matches it, so a mimic with this value is
        /// treated as having no one to follow.
        /// </summary>
        public const ulong Nobody = ulong.MaxValue;

        private readonly MimicTuning tuning;
        private readonly System.Random random;
        private float worn;
        private float beat;
        private float switchIn;
        private float copyIn;
        private float lureIn;
        private float figureIn;
        private float modeTime;
        private float modeLength;
        private float lookBackIn;
        private float lookingBack;
        private float unfollowed;
        /// <summary>-1 until it has picked up what it was searching; then the time it did.</summary>
        private float pickUpTime;
        private float tagDistance;
        private float tagSide;
        private Vector3 tagDir;
        /// <summary>how many times this mind has called the player it is luring</summary>
        private int calls;
        private float lureLength;
        private bool lureToForest;
        private Vector3 spot;
        private Vector3 apartSpot;
        private Vector3 lureTo;
        private Vector3 lureFrom;
        private bool runLeg;
        private bool copyCrouch;

        /// <summary>
        /// how this one moves and looks.
        /// </summary>
        public PlayStyle Style { get => style; set => style = value ?? new PlayStyle(); }
        private PlayStyle style = new PlayStyle();
        /// <summary>How long walking to a search spot may take before it gives up and goes back to following.</summary>
        private float searchWalkAllowed = 30f;
        private float lastDt;
        private Vector3 lastMe;

        public MimicDisguise(MimicTuning tuning, int seed = 13)
        {
            this.tuning = tuning;
            random = new System.Random(seed);
            Start();
        }

        public DisguiseMode Mode { get; private set; }
        public ulong Following { get; private set; } = Nobody;
        /// <summary>where it wants to stand. Only the way the body moves.</summary>
        public Vector3 Goal { get; private set; }
        public float Speed { get; private set; }
        /// <summary>how fast its head turns, from its play style</summary>
        public float LookDegreesPerSecond => style.LookDegreesPerSecond;
        public bool LookingBack => lookingBack > 0f;
        /// <summary>Where it means to be, right now — the place it is walking to.</summary>
        public Vector3 Spot => Mode == DisguiseMode.Luring ? lureTo : spot;
        public bool LuringToForest => lureToForest;
        public bool CallNow { get; private set; }
        public bool PickedUp { get; private set; }
        public bool RevealNow { get; private set; }
        public bool HopNow { get; private set; }
        public ulong FigureCallFor { get; private set; } = Nobody;
        public bool Crouch { get; private set; }
        public bool Lit { get; private set; } = true;
        public bool LookingAround { get; private set; }

        public void GiveUpSearch()
        {
            if (Mode == DisguiseMode.Searching) Enter(DisguiseMode.Tagging, 0f);
        }

        /// <summary>
        /// If b is below a, the spread clamps to zero and this returns a.
        /// </summary>
        private float Between(float a, float b) => a + (float)random.NextDouble() * Mathf.Max(0f, b - a);

        public void Start()
        {
            worn = 0f;
            Mode = DisguiseMode.Tagging;
            Following = Nobody;
            beat = Between(tuning.beatSecondsMin, tuning.beatSecondsMax);
            switchIn = Between(tuning.switchSecondsMin, tuning.switchSecondsMax);
            copyIn = Between(tuning.copyGapMin, tuning.copyGapMax);
            lureIn = tuning.lureFirstSeconds;
            figureIn = tuning.figureCallFirstSeconds;
            Crouch = false;
            Lit = true;
            NewPlaceBeside();
        }

        public void Tick(float dt, Vector3 me, IList<MimicPlayer> players, ulong skin,
                         IReadOnlyList<Vector3> spots, Vector3 home,
                         Func<Vector3, bool> inHome, IReadOnlyList<Vector3> river)
        {
            // One-tick signals are cleared before the dt check, so even a zero-length tick leaves
            // them off.
            CallNow = false;
            PickedUp = false;
            RevealNow = false;
            HopNow = false;
            FigureCallFor = Nobody;
            // A non-positive dt returns here with Goal and Speed still holding last tick's values.
            if (dt <= 0f) return;
            // Lure reads this dt through LastDt(), and Idle stands on this position, because
            // neither is passed down to them.
            lastDt = dt;
            lastMe = me;
            worn += dt;
            modeTime += dt;
            beat -= dt;
            switchIn -= dt;
            copyIn -= dt;
            lureIn -= dt;
            figureIn -= dt;
            LookingAround = false;

            // Who it is following — and only after a gap, because switching every few seconds is nobody doing anything.
            if (Following == Nobody || !Find(players, Following, out var with) || !with.up || switchIn <= 0f)
            {
                Following = PickSomeone(me, players, Following);
                switchIn = Between(tuning.switchSecondsMin, tuning.switchSecondsMax);
                NewPlaceBeside();
            }

            // If nobody is up it stands there.
            if (!(Find(players, Following, out with) && with.up))
            {
                Speed = 0f;
                Goal = me;
                LookingAround = true;
                // This sets Mode directly rather than through Enter. modeTime and modeLength carry
                // over, and a lure cut short here sets no new lure gap.
                Mode = DisguiseMode.Tagging;
                return;
            }

            // Whether this time copies the one it is following, or its own habit.
            if (copyIn <= 0f)
            {
                copyIn = Between(tuning.copyGapMin, tuning.copyGapMax);
                if (random.NextDouble() < tuning.copyChance)
                {
                    copyCrouch = with.crouching;
                    // When copying, its light is on if theirs is, and otherwise still on a quarter
                    // of the time.
                    Lit = with.lit || random.NextDouble() < 0.25;
                }
                else
                {
                    copyCrouch = random.NextDouble() < style.CrouchShare;
                    Lit = random.NextDouble() < style.LitShare;
                }
            }

            // Call the figure over — only when the one it follows is near the house and within reach.
            if (figureIn <= 0f && HouseZone.IsNear(with.position) && Flat(me, with.position) <= tuning.figureCallReach)
            {
                FigureCallFor = with.id;
                figureIn = Between(tuning.figureCallGapMin, tuning.figureCallGapMax);
            }

            // This runs before the switch, so a lure started here gets its first Lure step on the
            // same tick.
            if (Mode != DisguiseMode.Luring && lureIn <= 0f) TryLure(me, players, home, inHome, river);

            switch (Mode)
            {
                case DisguiseMode.Idling: Idle(); break;
                case DisguiseMode.Tagging: Tag(me, with, players, spots); break;
                case DisguiseMode.Searching: Search(me); break;
                case DisguiseMode.Apart: StandApart(me); break;
                case DisguiseMode.Luring: Lure(me, players, inHome); break;
            }

            // it hops from time to time — a player does
            if (!Crouch && Mode != DisguiseMode.Luring
                && random.NextDouble() < style.JumpsPerMinute / 60f * dt) HopNow = true;
        }

        /// <summary>
        /// How fast to head for where it means to be. Whether it runs is decided at the
        /// start of a leg, only when well behind and only sometimes, and held until the
        /// leg is over; it walks the rest.
        /// </summary>
        private float Pace(float distance)
        {
            // A speed of zero marks the start of a leg. Only then is running rolled. With
            // SprintShare 0.4 the chance is 0.64, and it is never rolled at 3 m or closer.
            if (Speed <= 0f)
                runLeg = distance > 3f && random.NextDouble() < Mathf.Clamp01(style.SprintShare * 1.6f);
            return runLeg ? tuning.catchUpSpeed : style.WalkPace;
        }

        private void Idle()
        {
            Speed = 0f;
            Goal = lastMe;
            LookingAround = true;
            Crouch = copyCrouch;
            if (modeTime >= modeLength) Enter(DisguiseMode.Tagging, 0f);
        }

        /// <summary>
        /// Alongside the one being followed. Every beat it picks a new place beside them,
        /// or breaks off to search, stand apart or stand still.
        /// </summary>
        private void Tag(Vector3 me, MimicPlayer with, IList<MimicPlayer> players, IReadOnlyList<Vector3> spots)
        {
            if (beat <= 0f)
            {
                beat = Between(tuning.beatSecondsMin, tuning.beatSecondsMax);
                double r = random.NextDouble();
                // If search wins the roll but no spot is in range, the same r is below
                // searchChance + apartChance, so it stands apart instead.
                if (r < tuning.searchChance && RandomSpotNear(with.position, spots, out var found))
                {
                    spot = found;
                    // The time allowed is the travel time at walk pace plus 8 s. For example, 20 m
                    // at 2 m/s gives 18 s. Search also caps it at half of maxGoalSeconds.
                    searchWalkAllowed = Flat(me, spot) / Mathf.Max(1f, style.WalkPace) + 8f;
                    Enter(DisguiseMode.Searching, 0f);
                    // Search runs straight away so this tick's Goal and Speed are not left over
                    // from tagging.
                    Search(me);
                    return;
                }
                if (r < tuning.searchChance + tuning.apartChance)
                {
                    apartSpot = AwayFromGroup(me, players);
                    Enter(DisguiseMode.Apart, Between(4f, 8f));
                    StandApart(me);
                    return;
                }

                // A real player stands still from time to time.
                if (random.NextDouble() < style.StillShare * tuning.idleScale)
                {
                    Enter(DisguiseMode.Idling, style.StillSeconds * Between(0.6f, 1.4f));
                    Idle();
                    return;
                }

                NewPlaceBeside();
            }

            // The direction is worked out once per place, from the side the mimic is on at that
            // moment. It points behind the target with a 0.6 sideways offset. Within 0.1 m of the
            // target, it falls back to Vector3.back.
            if (tagDir == Vector3.zero)
            {
                var away = me - with.position;
                away.y = 0f;
                var back = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.back;
                var across = Vector3.Cross(Vector3.up, back) * tagSide;
                tagDir = (back + across * 0.6f).normalized;
            }
            Goal = with.position + tagDir * tagDistance;

            float targetDistance = Flat(me, with.position);
            float goalDistance = Flat(me, Goal);
            // Being far from the person wins over being near the goal. Closer than 1.2 m to its
            // goal, it stops.
            Speed = targetDistance > tuning.catchUpDistance ? tuning.catchUpSpeed
                : goalDistance > 1.2f ? Pace(goalDistance) : 0f;
            // It only copies a crouch while standing still.
            Crouch = copyCrouch && Speed == 0f;
            LookingAround = Speed == 0f && targetDistance > tuning.stareDistance * 0.6f;
        }

        /// <summary>
        /// It walks to a spot, crouches there looking around for a while, and sometimes
        /// picks something up before going back to following.
        /// </summary>
        private void Search(Vector3 me)
        {
            Goal = spot;
            // modeLength stays 0 from Enter until it arrives, which marks the walking phase. After
            // arriving, drifting past 1.4 m does not restart the walk.
            if (Flat(me, spot) > 1.4f && modeLength <= 0f)
            {
                Speed = Pace(Flat(me, spot));
                Crouch = false;
                // Gives up if the walk there takes too long.
                if (modeTime > Mathf.Min(tuning.maxGoalSeconds * 0.5f, searchWalkAllowed)) Enter(DisguiseMode.Tagging, 0f);
                return;
            }

            if (modeLength <= 0f)
            {
                // modeTime restarts here, so the crouch length counts from arrival and not from
                // leaving.
                modeLength = Between(tuning.searchSecondsMin, tuning.searchSecondsMax);
                modeTime = 0f;
                pickUpTime = -1;
            }
            Speed = 0f;
            Crouch = true;
            LookingAround = true;

            // PickedUp is true for this one tick only. The mimic then stays crouched for another
            // 1.2 s before tagging again.
            if (pickUpTime < 0 && modeTime >= modeLength)
            {
                if (random.NextDouble() < tuning.pickUpChance)
                {
                    PickedUp = true;
                    pickUpTime = modeTime;
                }
                else
                {
                    Enter(DisguiseMode.Tagging, 0f);
                    Crouch = false;
                }
            }
            else if (pickUpTime >= 0 && modeTime >= pickUpTime + 1.2f)
            {
                Enter(DisguiseMode.Tagging, 0f);
                Crouch = false;
            }
        }

        private void StandApart(Vector3 me)
        {
            Goal = apartSpot;
            Crouch = false;
            Speed = Flat(me, apartSpot) > 1.2f ? Pace(Flat(me, apartSpot)) : 0f;
            LookingAround = Speed == 0f;
            // It leaves once it has stopped and its time is up, or 6 s past its time whether or
            // not it arrived.
            if (modeTime >= modeLength + 6f || (Speed == 0f && modeTime >= modeLength))
                Enter(DisguiseMode.Tagging, 0f);
        }

        private void TryLure(Vector3 me, IList<MimicPlayer> players, Vector3 home, Func<Vector3, bool> inHome, IReadOnlyList<Vector3> river)
        {
            // With no one up within lureStartDistance, or with the mimic near the house, it tries
            // again in 5 s.
            if (!NearestUp(me, players, tuning.lureStartDistance, out var nearest) || HouseZone.IsNear(me))
            {
                lureIn = 5f;
                return;
            }

            // Already inside home, the house is ruled out. With no river points the river is too,
            // and with both ruled out the distance check below fails and it retries in 15 s.
            float towardHome = inHome(me) ? float.MaxValue : Flat(me, home);
            float towardRiver = float.MaxValue;
            Vector3 nearRiver = me;
            if (river != null)
                foreach (var p in river)
                {
                    float d = Flat(me, p);
                    if (d < towardRiver) { towardRiver = d; nearRiver = p; }
                }

            float away = Mathf.Min(towardHome, towardRiver);
            if (away > tuning.lureMaxDistance) { lureIn = 15f; return; }

            // A tie goes to home. true means the lure heads for home.
            lureToForest = towardHome <= towardRiver;
            lureTo = lureToForest ? home : nearRiver;
            lureFrom = me;
            // This is at least 1 so the partway call below always needs some distance.
            lureLength = Mathf.Max(1f, away);

            // calls once to draw them in
            calls = 1;
            CallNow = true;
            lookBackIn = Between(tuning.lookBackEveryMin, tuning.lookBackEveryMax);
            // The first look back comes straight after the first call and is three quarters of the
            // usual length.
            lookingBack = tuning.lookBackSeconds * 0.75f;
            unfollowed = 0f;
            Enter(DisguiseMode.Luring, 0f);
            Crouch = false;
        }

        /// <summary>
        /// Walking someone a fair way, to the house or to the river, stopping every so
        /// often to look back at them.
        /// </summary>
        private void Lure(Vector3 me, IList<MimicPlayer> players, Func<Vector3, bool> inHome)
        {
            Goal = lureTo;
            Crouch = false;

            bool behind = NearestUp(me, players, tuning.lureFollowDistance, out var who);
            // Time spent with no follower in range adds up. Any tick with a follower in range sets
            // it back to zero.
            unfollowed = behind ? 0f : unfollowed + LastDt();
            if (unfollowed >= tuning.lureLoseSeconds) { EndLure(); return; }

            // Back at the thing being protected, or out at the river: there is nothing more to bring.
            bool there = lureToForest ? (inHome(me) && Flat(me, lureTo) <= 30f) || Flat(me, lureTo) <= 4f
                                      : Flat(me, lureTo) <= 4f;
            if (there)
            {
                Speed = 0f;
                LookingAround = true;

                // At the house, a follower who comes close enough is what ends it.
                if (lureToForest && behind && Flat(me, who.position) <= tuning.lureRevealDistance)
                {
                    RevealNow = true;
                    EndLure();
                }
                // waits for a while at the river before giving up and heading back alone
                else if (!lureToForest && modeTime >= tuning.lureRiverWaitSeconds
                    && Flat(me, lureTo) <= 4f)
                    EndLure();
                else if (modeTime > tuning.maxGoalSeconds * 2f) EndLure();
                return;
            }

            // one more call, partway there
            if (calls < 2 && behind && Flat(lureFrom, me) >= lureLength * 0.45f)
            {
                calls++;
                CallNow = true;
                lookingBack = tuning.lookBackSeconds;
            }

            if (lookingBack > 0f)
            {
                lookingBack -= LastDt();
                Speed = 0f;
                // While looking back it stands with its goal on the follower, or on itself if no
                // one is in range.
                Goal = behind ? who.position : me;
                return;
            }

            // The look-back timer only runs while it is walking.
            lookBackIn -= LastDt();
            if (lookBackIn <= 0f)
            {
                lookBackIn = Between(tuning.lookBackEveryMin, tuning.lookBackEveryMax);
                lookingBack = tuning.lookBackSeconds;
            }

            Speed = tuning.lureSpeed;

            // A hard cap so a lure that never arrives still ends.
            if (modeTime > tuning.maxGoalSeconds * 3f) EndLure();
        }

        private void EndLure()
        {
            lureIn = Between(tuning.lureGapMin, tuning.lureGapMax);
            lookingBack = 0f;
            Enter(DisguiseMode.Tagging, 0f);
        }

        private float LastDt() => lastDt;

        private void Enter(DisguiseMode mode, float length)
        {
            Mode = mode;
            modeTime = 0f;
            // A length of 0 means open-ended. Search reads it as "not arrived yet".
            modeLength = length;
        }

        private void NewPlaceBeside()
        {
            tagDistance = Between(tuning.tagDistanceMin, tuning.tagDistanceMax);
            tagSide = random.NextDouble() < 0.5 ? -1f : 1f;
            // A zero direction makes Tag work it out again on its next step.
            tagDir = Vector3.zero;
        }

        /// <summary>Somebody among the living, and not the one it was a moment ago. Prefers the near.</summary>
        private ulong PickSomeone(Vector3 me, IList<MimicPlayer> players, ulong had)
        {
            ulong pick = Nobody;
            double best = double.MinValue;
            int up = 0;
            for (int i = 0; i < players.Count; i++) if (players[i].up) up++;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (!p.up || (p.id == had && up > 1)) continue;
                // Random jitter of up to 25 lets a player up to 25 m farther away beat the
                // nearest. If the previous person is the only one up, they are picked again.
                double score = -Flat(me, p.position) + random.NextDouble() * 25.0;
                if (score > best) { best = score; pick = p.id; }
            }
            return pick;
        }

        /// <summary>A random one of the spots within reach of the player.</summary>
        private bool RandomSpotNear(Vector3 near, IReadOnlyList<Vector3> spots, out Vector3 found)
        {
            found = default;
            if (spots == null || spots.Count == 0) return false;

            // within range of the player, so it is somewhere they would pass and be seen crouching
            var candidates = new List<Vector3>();
            for (int i = 0; i < spots.Count; i++)
            {
                var s = spots[i];
                if (Flat(s, near) <= tuning.searchRadius) candidates.Add(s);
            }
            if (candidates.Count == 0) return false;
            found = candidates[random.Next(candidates.Count)];
            return true;
        }

        /// <summary>A way off from the middle of the group.</summary>
        private Vector3 AwayFromGroup(Vector3 me, IList<MimicPlayer> players)
        {
            var centre = Vector3.zero;
            int count = 0;
            for (int i = 0; i < players.Count; i++)
                if (players[i].up) { centre += players[i].position; count++; }

            if (count == 0) return me;
            centre /= count;

            var away = me - centre;
            away.y = 0f;
            if (away.sqrMagnitude < 0.25f) away = new Vector3((float)random.NextDouble() - 0.5f, 0f, (float)random.NextDouble() - 0.5f);
            // The spot is measured from the group's centre, not from the mimic. Within 0.5 m of
            // the centre, the direction is random.
            return centre + away.normalized * tuning.apartDistance;
        }

        /// <summary>Distance on the ground, ignoring height.</summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private static bool Find(IList<MimicPlayer> players, ulong id, out MimicPlayer found)
        {
            found = default;
            if (players == null || id == Nobody) return false;
            for (int i = 0; i < players.Count; i++) if (players[i].id == id) { found = players[i]; return true; }
            return false;
        }

        private static bool NearestUp(Vector3 me, IList<MimicPlayer> players, float within, out MimicPlayer nearest)
        {
            nearest = default;
            bool found = false;
            // Only players at or inside the given range count. At equal distance, the later player
            // in the list wins.
            float best = within;
            if (players == null) return false;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (!p.up) continue;
                float d = Flat(me, p.position);
                if (d <= best) { best = d; nearest = p; found = true; }
            }
            return found;
        }
    }
}
