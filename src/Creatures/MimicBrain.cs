/*
 * Drives a creature as a per-tick state machine: it roams a forest region, stalks and strikes
 * players, copies the look of downed players, and detours to food. Tick clears the one-tick
 * outputs, advances the cooldowns, may divert to food, then runs exactly one state handler, which
 * sets Goal, Speed and Pose and may switch state through Enter. Screech runs after the handler.
 * The caller reads Goal, Speed, Pose and the event fields after each Tick and passes in whether
 * the last Goal was reached. While disguised, movement is handed to MimicDisguise and its outputs
 * are copied back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Husk.Creatures
{
    public class MimicBrain
    {
        /// <summary>
        /// Sentinel for "no player" in every ulong id field; Find treats it as not found.
        /// </summary>
        public const ulong Nobody = ulong.MaxValue;
        /// <summary>
        /// Seconds into Striking at which the single hit test is made.
        /// </summary>
        public const float GrabSeconds = 1f / 3f;
        /// <summary>
        /// Seconds into Revealing before LookOf is cleared and the true form appears.
        /// </summary>
        public const float RevealStartSeconds = 4f / 3f;
        public const float CopyReach = 0.45f;

        /// <summary>
        /// Offsets from the home rectangle's min corner; WanderSpot picks one X and one Z, giving
        /// nine possible points. For a rect with xMin 100 and width 50, the offset 75 gives 175,
        /// which is past xMax 150, so the centre is used instead.
        /// </summary>
        private static readonly float[] LaneX = { 15f, 45f, 75f };
        private static readonly float[] LaneZ = { 20f, 40f, 60f };

        /// <summary>
        /// Static cache shared by every brain; it is filled on the first read of RiverBanks.
        /// </summary>
        private static Vector3[] riverBanks;

        private readonly MimicTuning tuning;
        private readonly System.Random random;
        private readonly MimicDisguise disguise;
        /// <summary>
        /// Seconds spent in the current state; Enter resets it, and Roam also resets it when
        /// picking a new wander point.
        /// </summary>
        private float timer;
        /// <summary>
        /// Cooldown before the next strike; it counts down every tick and may go below zero.
        /// </summary>
        private float strikeWait;
        /// <summary>
        /// While positive, Roam ignores players; Scurry sets it on reaching home.
        /// </summary>
        private float calm;
        /// <summary>
        /// Makes the hit test run once per swing.
        /// </summary>
        private bool struckThisSwing;
        /// <summary>
        /// Makes LookOf clear once per reveal.
        /// </summary>
        private bool trueRevealDone;
        /// <summary>
        /// Chooses where a reveal ends: Roaming when set, Scurrying otherwise.
        /// </summary>
        private bool revealedAtHome;
        /// <summary>
        /// dt of the current Tick, kept so Disguised can pass it to the disguise.
        /// </summary>
        private float dtNow;
        /// <summary>
        /// State that Strike returns to when the swing ends.
        /// </summary>
        private MimicState afterStrike;
        private float screechWait;

        /// <summary>
        /// The disguise gets a seed derived from this one (seed 1 gives 10), so it draws from its
        /// own random stream. A home of -1 makes InHome, HomeCentre and HomeRect use their
        /// fallbacks.
        /// </summary>
        public MimicBrain(MimicTuning tuning, int seed = 1, int home = -1)
        {
            this.tuning = tuning;
            random = new System.Random(seed);
            Home = home;
            disguise = new MimicDisguise(tuning, seed * 7 + 3);
        }

        public MimicDisguise Disguise => disguise;

        /// <summary>
        /// Maps each spot's 2D bank to x and z at height 0 and stores the array, so later reads
        /// return the cached copy.
        /// </summary>
        public static IReadOnlyList<Vector3> RiverBanks
        {
            get
            {
                if (riverBanks != null)
                {
                    return riverBanks;
                }

                List<Vector3> banks = new List<Vector3>();
                foreach (SkunkRiverPlaces.Spot spot in SkunkRiverPlaces.Spots)
                {
                    banks.Add(new Vector3(spot.bank.x, 0f, spot.bank.y));
                }

                return riverBanks = banks.ToArray();
            }
        }

        /// <summary>
        /// Handed to the disguise each tick; it is empty until the caller sets it.
        /// </summary>
        public IReadOnlyList<Vector3> SearchSpots { get; set; } = new Vector3[0];
        /// <summary>
        /// SkinOf is whose skin is worn and LookOf is whose look is shown. During Revealing, SkinOf
        /// is already cleared while LookOf still holds the id, until the true reveal.
        /// </summary>
        public ulong SkinOf { get; private set; } = Nobody;
        public ulong LookOf { get; private set; } = Nobody;
        public ulong Target { get; private set; } = Nobody;
        public int FoodTarget { get; private set; } = -1;
        /// <summary>
        /// Struck, TookSkin, LetGo and Ate are one-tick events, reset at the start of every Tick.
        /// </summary>
        public ulong Struck { get; private set; } = Nobody;
        public ulong TookSkin { get; private set; } = Nobody;
        public ulong LetGo { get; private set; } = Nobody;
        public int Ate { get; private set; } = -1;

        public int Home { get; }

        /// <summary>
        /// Uses the Home region, tested on x and z, when the index is valid; otherwise it asks the
        /// tuning whether the point is in dense forest.
        /// </summary>
        public bool InHome(Vector3 p)
        {
            IReadOnlyList<Rect> regions = World.DenseForest.Regions;
            if (Home < 0 || regions == null || Home >= regions.Count)
            {
                return tuning.InDenseForest(p);
            }

            return regions[Home].Contains(new Vector2(p.x, p.z));
        }

        /// <summary>
        /// Returns the Home region's centre at the caller's height, or the tuning's nearest home
        /// when Home is not a valid index.
        /// </summary>
        public Vector3 HomeCentre(Vector3 from)
        {
            IReadOnlyList<Rect> regions = World.DenseForest.Regions;
            if (Home < 0 || regions == null || Home >= regions.Count)
            {
                return tuning.NearestHome(from);
            }

            Rect home = regions[Home];
            return new Vector3(home.center.x, from.y, home.center.y);
        }

        public MimicState State { get; private set; }
        public float TimeInState => timer;
        public bool TrueFormShown => LookOf == Nobody;
        public Vector3 Goal { get; private set; }
        public float Speed { get; private set; }
        public int Pose { get; private set; }
        public bool Calm => calm > 0f;
        public bool StrikeStarted { get; private set; }
        public float StruckDamage { get; private set; }
        public bool CopyStarted { get; private set; }
        public bool ScreechNow { get; private set; }
        public bool RevealStarted { get; private set; }
        public bool TrueRevealStarted { get; private set; }

        /// <summary>
        /// Remaps only the persistent ids; the one-tick event ids are left alone. Renames to or
        /// from Nobody are ignored, so a tracked id can never be turned into the sentinel this way.
        /// </summary>
        public void Renamed(ulong from, ulong to)
        {
            if (from == Nobody || to == Nobody)
            {
                return;
            }

            if (SkinOf == from) SkinOf = to;
            if (LookOf == from) LookOf = to;
            if (Target == from) Target = to;
        }

        public void Tick(float dt, Vector3 me, IList<MimicPlayer> players, IList<MimicFood> food,
                         bool hunting, bool arrived)
        {
            // Clearing happens before the dt check, so even a zero-dt tick reports no events.
            StrikeStarted = CopyStarted = ScreechNow = RevealStarted = TrueRevealStarted = false;
            LetGo = TookSkin = Struck = Nobody;
            StruckDamage = 0f;
            Ate = -1;
            if (dt <= 0f)
            {
                return;
            }

            dtNow = dt;
            timer += dt;
            // Cooldowns drop before any state logic, so a handler sees them already reduced for
            // this tick.
            if (strikeWait > 0f) strikeWait -= dt;
            if (calm > 0f) calm -= dt;
            if (screechWait > 0f) screechWait -= dt;

            // Food pulls the creature out of any state except these four. Target is cleared but
            // SkinOf is kept, so a disguised creature keeps its skin while it goes to eat.
            if (State != MimicState.GoingToFood && State != MimicState.Eating
                && State != MimicState.Revealing
                && State != MimicState.Scurrying
                && NearestFood(me, food, tuning.foodNotice, out MimicFood nearestFood))
            {
                FoodTarget = nearestFood.id;
                Target = Nobody;
                Enter(MimicState.GoingToFood);
            }

            switch (State)
            {
                case MimicState.Roaming: Roam(me, players, hunting, arrived); break;
                case MimicState.Stalking: Stalk(me, players, hunting); break;
                case MimicState.Striking: Strike(me, players, hunting); break;
                case MimicState.GoingToCopy: GoToCopy(me, players); break;
                case MimicState.Copying: Copy(players); break;
                case MimicState.Disguised: Disguised(me, players, hunting); break;
                case MimicState.GoingToFood: GoToFood(me, food); break;
                case MimicState.Eating: Eat(); break;
                case MimicState.Revealing: Reveal(); break;
                case MimicState.Scurrying: Scurry(me, arrived); break;
            }

            // Runs after the handler, so it sees any state change made this tick.
            Screech(me, players);
        }

        /// <summary>
        /// Screeches only in true form and only while Roaming, Stalking or Striking, at any up
        /// player in range. The next gap is drawn uniformly between min and max: with min 4, max 10
        /// and a draw of 0.5 it is 7 seconds. If max is below min, the gap is min.
        /// </summary>
        private void Screech(Vector3 me, IList<MimicPlayer> players)
        {
            if (screechWait > 0f || SkinOf != Nobody || LookOf != Nobody)
            {
                return;
            }

            if (State != MimicState.Roaming && State != MimicState.Stalking
                && State != MimicState.Striking)
            {
                return;
            }

            if (NearestUp(me, players, tuning.screechDistance, false, out MimicPlayer _))
            {
                ScreechNow = true;
                screechWait = tuning.screechGapMin
                    + (float)random.NextDouble() * Mathf.Max(0f, tuning.screechGapMax - tuning.screechGapMin);
            }
        }

        /// <summary>
        /// Resets the state timer and Pose; callers set Speed afterwards when it matters.
        /// </summary>
        private void Enter(MimicState state)
        {
            State = state;
            timer = 0f;
            Pose = 0;
        }

        /// <summary>
        /// Priority is a downed player to copy, then a player to stalk, then heading home, then
        /// wandering. Calm skips the first two. When hunting, the Hunted filter and
        /// huntNoticeDistance are used; otherwise only up players inside home count. The new
        /// state's handler is called at once, so Goal and Speed are valid on this same tick.
        /// </summary>
        private void Roam(Vector3 me, IList<MimicPlayer> players, bool hunting, bool arrived)
        {
            Pose = 0;

            if (!Calm)
            {
                if (DownedNear(me, players, tuning.copyNotice, out MimicPlayer downed))
                {
                    Target = downed.id;
                    Enter(MimicState.GoingToCopy);
                    GoToCopy(me, players);
                    return;
                }

                float notice = hunting ? tuning.huntNoticeDistance : tuning.noticeDistance;
                if (hunting ? NearestHunted(me, players, notice, out MimicPlayer seen)
                        : NearestUp(me, players, notice, true, out seen))
                {
                    Target = seen.id;
                    Enter(MimicState.Stalking);
                    // Max keeps a longer cooldown that is already running.
                    strikeWait = Mathf.Max(strikeWait, tuning.firstStrikeDelay);
                    Stalk(me, players, hunting);
                    return;
                }
            }

            if (!InHome(me))
            {
                Goal = HomeCentre(me);
                Speed = tuning.chargeSpeed;
                return;
            }

            // Vector3.zero acts as "no goal yet"; Reveal and Scurry set it so a fresh wander point
            // is chosen right away.
            if (arrived || timer > 15f || Goal == Vector3.zero)
            {
                Goal = WanderSpot(me);
                timer = 0f;
            }

            Speed = tuning.wanderSpeed;
        }

        private Vector3 WanderSpot(Vector3 me)
        {
            Rect home = HomeRect(me);
            float x = home.xMin + LaneX[random.Next(LaneX.Length)];
            float z = home.yMin + LaneZ[random.Next(LaneZ.Length)];
            if (x > home.xMax || z > home.yMax)
            {
                x = home.center.x;
                z = home.center.y;
            }

            return new Vector3(x, me.y, z);
        }

        /// <summary>
        /// A valid Home wins. Otherwise it returns the region containing the creature, else the
        /// region with the nearest centre. With null regions, or an empty list where the loop never
        /// runs, it returns a 20 by 20 box centred on the creature.
        /// </summary>
        private Rect HomeRect(Vector3 me)
        {
            IReadOnlyList<Rect> regions = World.DenseForest.Regions;
            if (Home >= 0 && regions != null && Home < regions.Count)
            {
                return regions[Home];
            }

            Rect nearest = regions != null && regions.Count > 0
                ? regions[0] : new Rect(me.x - 10f, me.z - 10f, 20f, 20f);
            float nearestDistance = float.MaxValue;
            if (regions == null)
            {
                return nearest;
            }

            for (int i = 0; i < regions.Count; i++)
            {
                Rect region = regions[i];
                if (region.Contains(new Vector2(me.x, me.z)))
                {
                    return region;
                }

                float distance = (region.center - new Vector2(me.x, me.z)).sqrMagnitude;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = region;
                }
            }

            return nearest;
        }

        /// <summary>
        /// A downed player takes priority over the chase. The target is dropped if it is missing or
        /// not up. When hunting, it is also dropped if it is no longer Hunted or farther than
        /// huntChaseDistance; when not hunting, if it left home or the chase passed maxGoalSeconds.
        /// </summary>
        private void Stalk(Vector3 me, IList<MimicPlayer> players, bool hunting)
        {
            Pose = 0;

            if (DownedNear(me, players, tuning.copyNotice, out MimicPlayer downed))
            {
                Target = downed.id;
                Enter(MimicState.GoingToCopy);
                GoToCopy(me, players);
                return;
            }

            bool gone = !Find(players, Target, out MimicPlayer target) || !target.up;
            bool lost = hunting ? gone || !Hunted(target) || Flat(me, target.position) > tuning.huntChaseDistance
                                : gone || !InHome(target.position) || timer > tuning.maxGoalSeconds;
            if (lost)
            {
                Target = Nobody;
                Enter(MimicState.Roaming);
                return;
            }

            Goal = target.position;
            Speed = hunting ? tuning.huntSpeed : tuning.chargeSpeed;

            if (Flat(me, target.position) <= tuning.strikeReach && strikeWait <= 0f)
            {
                StartStrike(MimicState.Stalking);
            }
        }

        /// <summary>
        /// Records where to return, arms the single hit test and stops movement.
        /// </summary>
        private void StartStrike(MimicState returnTo)
        {
            afterStrike = returnTo;
            struckThisSwing = false;
            Enter(MimicState.Striking);
            StrikeStarted = true;
            Speed = 0f;
        }

        /// <summary>
        /// Keeps facing the target's current position. The hit uses the reach for the state the
        /// swing came from, plus 0.6 of slack. The swing ends at 60% of the pause and leaves 40% as
        /// cooldown: with a pause of 2, the strike lasts 1.2 s and the wait is 0.8 s.
        /// </summary>
        private void Strike(Vector3 me, IList<MimicPlayer> players, bool hunting)
        {
            Speed = 0f;
            Pose = 0;
            if (Find(players, Target, out MimicPlayer target))
            {
                Goal = target.position;
            }

            if (!struckThisSwing && timer >= GrabSeconds)
            {
                struckThisSwing = true;
                float reach = (afterStrike == MimicState.Disguised
                    ? tuning.disguisedStrikeReach : tuning.strikeReach) + 0.6f;
                if (Find(players, Target, out MimicPlayer hit) && hit.up && Flat(me, hit.position) <= reach)
                {
                    Struck = hit.id;
                    StruckDamage = hunting ? tuning.huntStrikeDamage : tuning.strikeDamage;
                }
            }

            // The faster hunting pace applies only to strikes not launched from disguise.
            float pause = hunting && afterStrike != MimicState.Disguised
                ? tuning.huntStrikeEverySeconds : tuning.strikeEverySeconds;
            if (timer >= pause * 0.6f)
            {
                strikeWait = pause * 0.4f;
                Enter(afterStrike);
            }
        }

        /// <summary>
        /// Gives up if the target vanished, got up, is already worn, or the approach exceeded
        /// maxGoalSeconds. Within 1.05 units, copying starts on the same tick.
        /// </summary>
        private void GoToCopy(Vector3 me, IList<MimicPlayer> players)
        {
            Pose = 0;
            if (!Find(players, Target, out MimicPlayer target) || !target.downed || target.worn
                || timer > tuning.maxGoalSeconds)
            {
                Target = Nobody;
                Enter(MimicState.Roaming);
                return;
            }

            Goal = target.position;
            Speed = tuning.chargeSpeed;
            if (Flat(me, target.position) <= 1.05f)
            {
                Enter(MimicState.Copying);
                CopyStarted = true;
                Speed = 0f;
            }
        }

        /// <summary>
        /// Pose 3 holds for copySeconds, then the target is checked again, since it may have got up
        /// or been taken. On success one id fills LookOf, SkinOf and the TookSkin event, and the
        /// disguise is restarted with a copy of that player's play style.
        /// </summary>
        private void Copy(IList<MimicPlayer> players)
        {
            Speed = 0f;
            Pose = 3;
            if (timer < tuning.copySeconds)
            {
                return;
            }

            if (Find(players, Target, out MimicPlayer target) && target.downed && !target.worn)
            {
                LookOf = TookSkin = SkinOf = target.id;
                disguise.Start();
                disguise.Style = PlayStyles.Of(target.id).Copy();
                Target = Nobody;
                Enter(MimicState.Disguised);
            }
            else
            {
                Target = Nobody;
                Enter(MimicState.Roaming);
            }
        }

        /// <summary>
        /// The disguise decides movement and whom to follow; the brain mirrors its outputs and
        /// shows Pose 1 while it looks back.
        /// </summary>
        private void Disguised(Vector3 me, IList<MimicPlayer> players, bool hunting)
        {
            disguise.Tick(dtNow, me, players, SkinOf, SearchSpots,
                HomeCentre(me), InHome, RiverBanks);
            Target = disguise.Following;
            Goal = disguise.Goal;
            Speed = disguise.Speed;
            Pose = disguise.LookingBack ? 1 : 0;

            // A reveal asked for by the disguise marks revealedAtHome, so the creature resumes
            // Roaming afterwards instead of scurrying.
            if (disguise.RevealNow)
            {
                LetGo = SkinOf;
                SkinOf = Nobody;
                trueRevealDone = false;
                revealedAtHome = true;
                Enter(MimicState.Revealing);
                RevealStarted = true;
                Speed = 0f;
                return;
            }

            // When hunting, an up player within disguised reach is struck without dropping the
            // disguise, and Strike returns to Disguised afterwards.
            if (hunting && NearestUp(me, players, tuning.disguisedStrikeReach, false, out MimicPlayer close)
                && strikeWait <= 0f)
            {
                Target = close.id;
                StartStrike(MimicState.Disguised);
            }
        }

        /// <summary>
        /// If the food vanished or the approach took too long, it returns to Disguised when a skin
        /// is worn, else to Roaming. Ate fires on reaching the food, at the start of eating rather
        /// than at the end.
        /// </summary>
        private void GoToFood(Vector3 me, IList<MimicFood> food)
        {
            Pose = 0;
            if (!FindFood(food, FoodTarget, out MimicFood bite) || timer > tuning.maxGoalSeconds)
            {
                FoodTarget = -1;
                Enter(SkinOf != Nobody ? MimicState.Disguised : MimicState.Roaming);
                return;
            }

            Goal = bite.position;
            Speed = tuning.toFoodSpeed;
            if (Flat(me, bite.position) <= tuning.eatReach)
            {
                Ate = bite.id;
                Enter(MimicState.Eating);
                Speed = 0f;
                Pose = 2;
            }
        }

        /// <summary>
        /// After eatSeconds, a disguised creature drops its skin and reveals, while a bare one
        /// scurries home. revealedAtHome is not set on this path, and Reveal clears it after each
        /// use, so this reveal ends in Scurrying.
        /// </summary>
        private void Eat()
        {
            Speed = 0f;
            Pose = 2;
            if (timer < tuning.eatSeconds)
            {
                return;
            }

            FoodTarget = -1;
            if (SkinOf != Nobody)
            {
                LetGo = SkinOf;
                SkinOf = Nobody;
                trueRevealDone = false;
                Enter(MimicState.Revealing);
                RevealStarted = true;
            }
            else
            {
                Enter(MimicState.Scurrying);
            }
        }

        /// <summary>
        /// Two stages: at RevealStartSeconds the look clears once, and revealTrueSeconds later the
        /// state moves on.
        /// </summary>
        private void Reveal()
        {
            Speed = 0f;
            Pose = 0;

            if (!trueRevealDone && timer >= RevealStartSeconds)
            {
                trueRevealDone = true;
                LookOf = Nobody;
                TrueRevealStarted = true;
            }

            if (timer >= RevealStartSeconds + tuning.revealTrueSeconds)
            {
                if (revealedAtHome)
                {
                    revealedAtHome = false;
                    Goal = Vector3.zero;
                    Enter(MimicState.Roaming);
                }
                else
                {
                    Enter(MimicState.Scurrying);
                }
            }
        }

        /// <summary>
        /// Runs home at charge speed. It finishes when inside home and either arrived or within 8
        /// units of the centre, or after twice maxGoalSeconds, then starts the calm period.
        /// </summary>
        private void Scurry(Vector3 me, bool arrived)
        {
            Pose = 0;
            Target = Nobody;
            Speed = tuning.chargeSpeed;
            Goal = HomeCentre(me);
            if ((InHome(me) && (arrived || Flat(me, Goal) < 8f)) || timer > tuning.maxGoalSeconds * 2f)
            {
                calm = tuning.calmSeconds;
                Enter(MimicState.Roaming);
                Goal = Vector3.zero;
            }
        }

        /// <summary>
        /// Distance on the ground plane; height differences are ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Linear scan returning the first player with a matching id.
        /// </summary>
        private static bool Find(IList<MimicPlayer> players, ulong id, out MimicPlayer found)
        {
            found = default;
            if (players == null || id == Nobody)
            {
                return false;
            }

            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].id == id)
                {
                    found = players[i];
                    return true;
                }
            }

            return false;
        }

        private static bool FindFood(IList<MimicFood> food, int id, out MimicFood found)
        {
            found = default;
            if (food == null || id < 0)
            {
                return false;
            }

            for (int i = 0; i < food.Count; i++)
            {
                if (food[i].id == id)
                {
                    found = food[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The range is inclusive because best starts at within and the test is &lt;=. On equal
        /// distances the later item wins.
        /// </summary>
        private static bool NearestFood(Vector3 me, IList<MimicFood> food, float within, out MimicFood nearest)
        {
            nearest = default;
            bool any = false;
            float best = within;
            if (food == null)
            {
                return false;
            }

            for (int i = 0; i < food.Count; i++)
            {
                MimicFood f = food[i];
                float d = Flat(me, f.position);
                if (d <= best)
                {
                    best = d;
                    nearest = f;
                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// Same nearest-in-range scan, limited to up players and, when mustBeHome is set, to
        /// players inside home.
        /// </summary>
        private bool NearestUp(Vector3 me, IList<MimicPlayer> players, float within, bool mustBeHome, out MimicPlayer nearest)
        {
            nearest = default;
            bool any = false;
            float best = within;
            if (players == null)
            {
                return false;
            }

            for (int i = 0; i < players.Count; i++)
            {
                MimicPlayer p = players[i];
                if (!p.up || (mustBeHome && !InHome(p.position)))
                {
                    continue;
                }

                float d = Flat(me, p.position);
                if (d <= best)
                {
                    best = d;
                    nearest = p;
                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// A player is huntable when up and not near the house; a shaded player counts only while
        /// inside home.
        /// </summary>
        private bool Hunted(MimicPlayer p)
        {
            return p.up && !World.HouseZone.IsNear(p.position)
                && (!p.shaded || InHome(p.position));
        }

        private bool NearestHunted(Vector3 me, IList<MimicPlayer> players, float within, out MimicPlayer nearest)
        {
            nearest = default;
            bool any = false;
            float best = within;
            if (players == null)
            {
                return false;
            }

            for (int i = 0; i < players.Count; i++)
            {
                MimicPlayer p = players[i];
                if (!Hunted(p))
                {
                    continue;
                }

                float d = Flat(me, p.position);
                if (d <= best)
                {
                    best = d;
                    nearest = p;
                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// Returns false while a skin is worn, so a disguised creature never starts a second copy.
        /// Downed players that are already worn are skipped.
        /// </summary>
        private bool DownedNear(Vector3 me, IList<MimicPlayer> players, float within, out MimicPlayer nearest)
        {
            nearest = default;
            bool any = false;
            float best = within;
            if (players == null || SkinOf != Nobody)
            {
                return false;
            }

            for (int i = 0; i < players.Count; i++)
            {
                MimicPlayer p = players[i];
                if (!p.downed || p.worn)
                {
                    continue;
                }

                float d = Flat(me, p.position);
                if (d <= best)
                {
                    best = d;
                    nearest = p;
                    any = true;
                }
            }

            return any;
        }
    }
}
