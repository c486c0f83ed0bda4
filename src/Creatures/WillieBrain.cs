using System;
using System.Collections.Generic;
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// What Willie does this instant: which state he is in, who he has his eye on, where he
    /// is walking, how fast, what he has started doing, and what is about to hit them.
    ///
    /// No Unity scene, no network, no clock of its own — Tick says how much
    /// time passed and where everyone is, and the brain works out what Willie does. That is
    /// how a test can play twenty minutes of Willie's life in a fraction of a second.
    /// </summary>
    public class WillieBrain
    {
        /// <summary>
        /// Sentinel for no target. A player whose id is ulong.MaxValue would be taken as nobody.
        /// </summary>
        public const ulong Nobody = ulong.MaxValue;
        readonly WillieTuning tuning;
        readonly System.Random random;

        float timer;                // time since he came to be in his state
        float dashWait;             // CanStartDash counting down
        float trickWait;            // CanStartTrick counting down

        float laughWait;            // time to his next laugh
        float wanderFor;            // how long to stand about before looking again
        float trickReleaseAt;       // how far into the current trick it lets go
        float trickEndAt;           // how long that trick is
        float gagFor;               // how long that gag is

        bool released;              // done the release bit of this trick yet
        /// <summary>
        /// Set by each Tick with a positive dt; Wander counts wanderFor down by it.
        /// </summary>
        float step;                 // one tick's length

        // A wake-up between ticks, reported on the next one.
        bool wokeBetweenTicks;
        /// <summary>
        /// Latched by Wake between ticks. The next Tick copies both flags out and clears them, so
        /// each shows for one tick only.
        /// </summary>
        bool whistleWoke;           // and that that was somebody's whistle

        // Trick spacing clocks, one per trick, on run seconds.
        readonly float[] lastUsed = new float[8];
        readonly List<Pending> pending = new List<Pending>();
        readonly List<WillieHit> hits = new List<WillieHit>();

        /// <summary>Who Willie has his eye on, or Nobody.</summary>
        public ulong Target { get; private set; } = Nobody;

        public WillieBrain(WillieTuning tuning, int seed)
        {
            this.tuning = tuning;
            random = new System.Random(seed);
            // -1000 makes every trick count as long unused at the start, as long as the trick gaps
            // are under 1000 s.
            for (int i = 0; i < lastUsed.Length; i++) lastUsed[i] = -1000f;
            // Every draw comes from the one seeded random, in tick order. The same seed and the
            // same inputs replay the same Willie.
            laughWait = NextLaugh();
            // He sleeps until WakeAt has passed since somebody came out, unless woken first.
            WakeAt = tuning.wakeLatestSeconds;
        }

        public WillieState State { get; private set; }

        /// <summary>How long he has been in the state he is in now.</summary>
        public float TimeInState => timer;

        /// <summary>How long he has been running, counted over every tick.</summary>
        public float RunSeconds { get; private set; }

        /// <summary>How long after somebody first comes out of the Mansion he wakes on
        /// his own; wakeLatestSeconds unless it is set.</summary>
        public float WakeAt { get; set; }

        /// <summary>Whether somebody has come out of the Mansion, so SecondsSinceOut
        /// is counting.</summary>
        public bool ClockStarted { get; private set; }

        /// <summary>Seconds since somebody first came out of the Mansion.</summary>
        public float SecondsSinceOut { get; private set; }

        /// <summary>Someone has come out of the Mansion: starts the count towards WakeAt.</summary>
        public void SomeoneWentOut() => ClockStarted = true;

        /// <summary>Whether he is awake at all.</summary>
        public bool Awake => State != WillieState.Asleep;

        /// <summary>Where he is heading this tick, when that is a walk he chose
        /// himself; a chase walks to the target instead.</summary>
        public Vector2 Goal { get; private set; }

        /// <summary>How far he is allowed to go this tick, in metres a second; 0 is
        /// standing still.</summary>
        public float Speed { get; private set; }

        /// <summary>Standing on the boat; the dash states.</summary>
        public bool OnTheBoat => State == WillieState.BoatPopping || State == WillieState.Dashing;

        /// <summary>The trick in the air this tick, or None.</summary>
        public WillieTrick Trick { get; private set; }

        /// <summary>The gag in progress this tick, or None.</summary>
        public WillieGag GagUnderWay { get; private set; }

        /// <summary>Whether there is noise coming off him this tick: his tune while he is
        /// out and walking, and the gag tune over a gag.</summary>
        public bool Whistling => State == WillieState.Wandering ||
                                 State == WillieState.Stalking || State == WillieState.Gag;

        /// <summary>True on the one tick he went from asleep to awake — the skin's cue to
        /// stand him up and start the tune.</summary>
        public bool WokeNow { get; private set; }

        /// <summary>True on the one tick he woke because somebody whistled.</summary>
        public bool WokenByWhistle { get; private set; }

        /// <summary>True on the one tick his customary boat comes in.</summary>
        public bool BoatCalled { get; private set; }

        /// <summary>True on the one tick the dash stops for good and the boat puffs away.</summary>
        public bool HoppedOff { get; private set; }

        /// <summary>The trick, if any, that has just started this tick, with who it is aimed at.</summary>
        public WillieTrickStart Started { get; private set; }

        /// <summary>What has just hit somebody this tick.</summary>
        public System.Collections.Generic.IReadOnlyList<WillieHit> Hits => hits;

        /// <summary>True on the one tick he laughs with somebody near enough to hear it — the
        /// skin's cue for his laugh noise.</summary>
        public bool Laughed { get; private set; }

        /// <summary>Somebody whistled: wakes him. No-op unless he is asleep.</summary>
        public void WhistleTaken() { if (State == WillieState.Asleep) Wake(byWhistle: true); }

        /// <summary>Wakes him without a whistle. No-op unless he is asleep.</summary>
        public void WakeNow() { if (State == WillieState.Asleep) Wake(byWhistle: false); }

        /// <summary>
        /// Can run between ticks, from WhistleTaken or WakeNow, or inside Tick when WakeAt passes.
        /// </summary>
        void Wake(bool byWhistle)
        {
            wokeBetweenTicks = true;
            whistleWoke = byWhistle;
            // Standing still until his wake-up is done, with nobody picked yet.
            Speed = 0f;
            Target = Nobody;
            Enter(WillieState.Waking);
        }

        /// <summary>Advance his mind by <paramref name="dt"/> seconds, with these players
        /// as he sees them and <paramref name="me"/> as where he is.</summary>
        /// <param name="arrived">Whether he has just got to where he was walking: picks where he looks now.</param>
        /// <param name="hunting">The hunt is on: shorter gaps and faster dashes.</param>
        public void Tick(float dt, Vector3 me, IList<WilliePlayer> players, bool hunting, bool arrived)
        {
            WokeNow = wokeBetweenTicks;
            WokenByWhistle = WokeNow && whistleWoke;
            wokeBetweenTicks = whistleWoke = false;
            // Per-tick outputs are cleared before the dt check, so a zero-length tick reports
            // nothing.
            BoatCalled = HoppedOff = Laughed = false;
            Started = default(WillieTrickStart);
            hits.Clear();
            // A zero or negative dt moves no clock at all.
            if (dt <= 0f) return;
            step = dt;
            RunSeconds += dt;
            if (ClockStarted) SecondsSinceOut += dt;

            // Asleep: he wakes on his own once WakeAt has passed since somebody came out.
            if (State == WillieState.Asleep)
            {
                // Woken inside this tick, so WokeNow shows now, and the latch is cleared so the
                // next tick does not show it again. He returns here, so Waking's timer, the laugh
                // and any landings start on the next tick.
                if (ClockStarted && SecondsSinceOut >= WakeAt) { Wake(byWhistle: false); WokeNow = true; wokeBetweenTicks = false; }
                return;
            }
            else timer += dt;
            // These can go below zero by up to one dt. The checks use <= 0.
            if (dashWait > 0f) dashWait -= dt;
            if (trickWait > 0f) trickWait -= dt;

            // Landings and laughs come before the state step. A hit from Land and one from a
            // release can share the same tick's list.
            Land(me, players);
            Laugh(dt, me, players);

            switch (State)
            {
                case WillieState.Waking:
                    Speed = 0f;
                    // timer is 0 after Enter, so Wander picks a fresh goal on this same tick.
                    if (timer >= tuning.wakeSeconds) { Enter(WillieState.Wandering); wanderFor = 0f; Wander(me, players, true); }
                    break;

                case WillieState.Wandering:
                    Wander(me, players, arrived);
                    break;

                case WillieState.Stalking:
                    Stalk(me, players, hunting);
                    break;

                case WillieState.BoatPopping:
                    Speed = 0f;
                    // The dash starts on the same tick the pop ends, so Speed and Goal are already
                    // the dash's.
                    if (timer >= tuning.boatPopSeconds) { Enter(WillieState.Dashing); Dash(me, players, hunting); }
                    break;

                case WillieState.Dashing:
                    Dash(me, players, hunting);
                    break;

                case WillieState.HoppingOff:
                    Speed = 0f;
                    if (timer >= tuning.hopOffSeconds)
                    {
                        // His gap — shortened while the hunt is on.
                        dashWait = hunting ? tuning.huntDashGapSeconds : tuning.dashGapSeconds;
                        // Stalk runs now, so this tick may already call the boat again or start a
                        // trick.
                        BackToStalking(me, players, hunting);
                    }
                    break;

                case WillieState.Tricking:
                    Tricking(me, players);
                    break;

                case WillieState.Gag:
                    Speed = 0f;
                    if (timer >= gagFor) { GagUnderWay = WillieGag.None; BackToStalking(me, players, hunting); }
                    break;
            }
        }

        /// <summary>
        /// Every timeout in the switch counts from here.
        /// </summary>
        void Enter(WillieState next) { State = next; timer = 0f; }

        void BackToStalking(Vector3 me, IList<WilliePlayer> players, bool hunting)
        { Enter(WillieState.Stalking); Stalk(me, players, hunting); }

        /// <summary>Whether Willie can see this player: they are up, not shaded, out of
        /// the house and within noticeDistance.</summary>
        public bool CanSee(Vector3 me, WilliePlayer p) =>
            p.up && !p.shaded && !WilliePlaces.InHouse(new Vector2(p.feet.x, p.feet.z)) &&
            Flat(me, p.feet) <= tuning.noticeDistance;

        bool PickTarget(Vector3 me, IList<WilliePlayer> players, out WilliePlayer target)
        {
            // The out value carries the id Nobody whenever false is returned.
            target = default(WilliePlayer); target.id = Nobody;
            if (players == null) { Target = Nobody; return false; }
            float nearest = float.MaxValue, onIt = float.MaxValue;
            var best = new WilliePlayer(); var current = new WilliePlayer();
            bool any = false, currentSeen = false;
            foreach (var p in players)
            {
                if (!CanSee(me, p)) continue;
                float range = Flat(me, p.feet);
                if (range < nearest) { nearest = range; best = p; any = true; }
                // The current target counts only while he can still see them. Otherwise the
                // nearest visible player is taken.
                if (p.id == Target) { onIt = range; current = p; currentSeen = true; }
            }
            if (!any) { Target = Nobody; return false; }
            // Stick with who he is on: somebody only just closer is not worth the switch.
            target = currentSeen && onIt <= nearest + tuning.switchMargin ? current : best;
            Target = target.id;
            return true;
        }

        void Wander(Vector3 me, IList<WilliePlayer> players, bool arrived)
        {
            // On spotting someone, Goal is left as the wander goal for this tick. Stalk sets it on
            // the next.
            if (PickTarget(me, players, out _)) { Enter(WillieState.Stalking); Speed = tuning.walkSpeed; return; }
            wanderFor -= step;
            // timer below 1e-4 catches the call made on the same tick he entered Wandering.
            if (arrived || wanderFor <= 0f || timer < 1e-4f)
            {
                Goal = WilliePlaces.WanderGoal(new Vector2(me.x, me.z),
                    (float)random.NextDouble(), (float)random.NextDouble(), tuning.wanderRadius);
                wanderFor = 25f;
            }
            Speed = tuning.wanderSpeed;
        }

        void Stalk(Vector3 me, IList<WilliePlayer> players, bool hunting)
        {
            // Losing everyone sends him back to wandering with a fresh goal straight away.
            if (!PickTarget(me, players, out var target)) { Enter(WillieState.Wandering); wanderFor = 0f; Wander(me, players, true); return; }
            Goal = WilliePlaces.OutOfTheHouse(new Vector2(target.feet.x, target.feet.z));
            Speed = tuning.walkSpeed;
            float range = Flat(me, target.feet);
            // Far enough off to coast up behind them: the boat.
            if (range > (hunting ? tuning.huntDashStartDistance : tuning.dashStartDistance) && dashWait <= 0f)
            { BoatCalled = true; Speed = 0f; Enter(WillieState.BoatPopping); return; }
            // A chance at throwing something.
            if (range <= tuning.attackRange && trickWait <= 0f)
            {
                // The random draw is used only when he is in range and the trick wait is over.
                var t = ChooseTrick(range, target.seen, hunting, (float)random.NextDouble());
                // With None, trickWait is untouched, so the next tick tries again with a new draw.
                if (t != WillieTrick.None) StartTrick(t, me, target, hunting);
            }
        }

        void Dash(Vector3 me, IList<WilliePlayer> players, bool hunting)
        {
            bool sawSomeone = PickTarget(me, players, out var target);
            // With nobody seen, the last Goal stays, and the check below hops him off this tick.
            if (sawSomeone) Goal = WilliePlaces.OutOfTheHouse(new Vector2(target.feet.x, target.feet.z));
            Speed = hunting ? tuning.huntDashSpeed : tuning.dashSpeed;
            // Hops off next to them, or if there is nobody to run after — or at the end of his time.
            if (!sawSomeone || Flat(me, target.feet) <= tuning.hopOffDistance || timer >= tuning.dashMaxSeconds)
            { HoppedOff = true; Speed = 0f; Enter(WillieState.HoppingOff); }
        }

        /// <summary>Draws one trick by its weights; None if none is on offer this time.
        /// Public so a test can run it thousands of times and count.</summary>
        public WillieTrick ChooseTrick(float distance, bool seen, bool hunting, float random01)
        {
            float total = 0f;
            // The first pass adds the weights up; the second walks them to where
            // random01 lands.
            for (int pass = 0; pass < 2; pass++)
            {
                // Example: two tricks on offer, weighing 3 and 1 in loop order. random01 0.8 gives
                // at = 3.2, which is past 3, so the second is chosen.
                float at = random01 * total, through = 0f;
                // Relies on Anchor and Grab being the first and last tricks in WillieTrick, with
                // every trick between them.
                for (var t = WillieTrick.Anchor; t <= WillieTrick.Grab; t++)
                {
                    float w = Weight(t, distance, seen, hunting);
                    if (w <= 0f) continue;
                    if (pass == 0) { total += w; continue; }
                    through += w;
                    if (at < through) return t;
                }
                // After the first pass a zero total returns None. random01 of 1 or more leaves at
                // at or past the total and falls through to the fallback below.
                if (total <= 0f) return WillieTrick.None;   // nothing on offer
            }
            // Rounding left the draw past the end: the last trick on offer.
            for (var t = WillieTrick.Grab; t >= WillieTrick.Anchor; t--)
                if (Weight(t, distance, seen, hunting) > 0f) return t;
            return WillieTrick.None;
        }

        float Weight(WillieTrick t, float d, bool seen, bool hunting)
        {
            // The shared gap applies to every trick. Anchor has its own further gap as well.
            if (RunSeconds - lastUsed[(int)t] < tuning.sameTrickGapSeconds) return 0f;
            switch (t)
            {
                case WillieTrick.Knife:
                    // Eyes on, and close enough to reach.
                    if (!seen || d > tuning.knifeReach + 0.3f) return 0f;
                    return tuning.knifeWeight;
                case WillieTrick.Grab:
                    // Eyes off, and close enough to reach.
                    if (seen || d > tuning.grabReach) return 0f;
                    return tuning.grabWeight;
                case WillieTrick.Anchor:
                    // Eyes on, within its own ranges, and not again until its gap has passed.
                    if (!seen || d < tuning.anchorMinRange || d > tuning.anchorMaxRange) return 0f;
                    if (RunSeconds - lastUsed[(int)t] <
                        (hunting ? tuning.huntAnchorGapSeconds : tuning.anchorGapSeconds)) return 0f;
                    return hunting ? tuning.huntAnchorWeight : tuning.anchorWeight;
                default: // the thrown tricks: eyes on, within throwing range and not too close
                    // Throws are never offered inside 2 m.
                    if (!seen || d > tuning.throwRange || d < 2f) return 0f;
                    switch (t)
                    {
                        case WillieTrick.Pie: return tuning.pieWeight;
                        case WillieTrick.Bomb: return tuning.bombWeight;
                        case WillieTrick.Peel: return tuning.peelWeight;
                        case WillieTrick.Tacks: return tuning.tacksWeight;
                        default: return 0f;
                    }
            }
        }

        void StartTrick(WillieTrick trick, Vector3 me, WilliePlayer target, bool hunting)
        {
            // The spacing clocks start when the trick starts, not when it lands.
            Trick = trick; lastUsed[(int)trick] = RunSeconds; trickWait = hunting ? tuning.huntAttackGapSeconds : tuning.attackGapSeconds;
            released = false; Speed = 0f;
            Goal = new Vector2(target.feet.x, target.feet.z);
            float range = Flat(me, target.feet);
            var start = new WillieTrickStart { trick = trick, target = target.id, point = target.feet };
            switch (trick)
            {
                case WillieTrick.Anchor:
                    // A call, not a strike: it lands once the warning has run out.
                    trickReleaseAt = tuning.anchorCallSeconds;
                    // The Anchor wind-down lasts at least 1 s and runs 0.6 s past the call.
                    trickEndAt = Mathf.Max(1f, tuning.anchorCallSeconds + 0.6f);
                    // Lands when the call and the warning are both over; Land checks it against
                    // RunSeconds.
                    start.landsIn = tuning.anchorCallSeconds + tuning.anchorWarningSeconds;
                    Remember(trick, target.id, target.feet, start.landsIn);
                    break;
                case WillieTrick.Knife:
                    trickReleaseAt = tuning.knifeWindupSeconds; trickEndAt = tuning.knifeWindupSeconds + 0.45f;
                    start.landsIn = tuning.knifeWindupSeconds;
                    break;
                case WillieTrick.Grab:
                    trickReleaseAt = tuning.grabWindupSeconds; trickEndAt = tuning.grabWindupSeconds + 0.6f;
                    start.landsIn = tuning.grabWindupSeconds;
                    break;
                case WillieTrick.Pie:
                    trickReleaseAt = tuning.throwWindupSeconds; trickEndAt = tuning.throwWindupSeconds + 0.4f;
                    // Example: a windup of 0.5, a range of 10 m and a pieSpeed of 20 give 1.0 s.
                    // The floor of 1 keeps a zero speed from dividing by zero.
                    start.landsIn = tuning.throwWindupSeconds + range / Mathf.Max(1f, tuning.pieSpeed);
                    Remember(trick, target.id, target.feet, start.landsIn);
                    break;
                case WillieTrick.Bomb:
                    trickReleaseAt = tuning.throwWindupSeconds; trickEndAt = tuning.throwWindupSeconds + 0.4f;
                    // Windup, then the roll to the point, then the fuse.
                    start.landsIn = tuning.throwWindupSeconds + range / Mathf.Max(0.5f, tuning.bombRollSpeed)
                                    + tuning.bombFuseSeconds;
                    Remember(trick, target.id, target.feet, start.landsIn);
                    break;
                case WillieTrick.Peel:
                case WillieTrick.Tacks: // where they are going to be is what matters
                    // They aim where the target will be after the lead time, in the horizontal
                    // plane only. No pending entry is kept for them, so Land never reports them.
                    float lead = trick == WillieTrick.Peel ? tuning.peelLeadSeconds : tuning.tacksLeadSeconds;
                    Vector3 vel = target.velocity; vel.y = 0f;
                    start.point = target.feet + vel * lead;
                    trickReleaseAt = tuning.throwWindupSeconds; trickEndAt = tuning.throwWindupSeconds + 0.4f;
                    start.landsIn = tuning.throwWindupSeconds + 0.35f;
                    break;
            }
            Started = start;
            Enter(WillieState.Tricking);
        }

        void Remember(WillieTrick trick, ulong target, Vector3 point, float inSeconds)
            => pending.Add(new Pending { trick = trick, target = target, point = point, at = RunSeconds + inSeconds });

        void Tricking(Vector3 me, IList<WilliePlayer> players)
        {
            Speed = 0f;
            // If the target is not found, target.id is Nobody, and the knife and grab checks below
            // cannot add a hit.
            if (Find(players, Target, out var target)) Goal = new Vector2(target.feet.x, target.feet.z);
            // released makes the release happen once, even though timer stays past trickReleaseAt.
            if (!released && timer >= trickReleaseAt)
            {
                released = true;
                // A knife and a grab land on release: they hit only if the target is
                // still up and within reach.
                if (Trick == WillieTrick.Knife && target.id == Target && target.up &&
                    Flat(me, target.feet) <= tuning.knifeReach + 0.5f)
                    hits.Add(new WillieHit { id = target.id, damage = tuning.knifeDamage, effect = WillieEffect.Jolt, trick = Trick });
                if (Trick == WillieTrick.Grab && target.id == Target && target.up &&
                    Flat(me, target.feet) <= tuning.grabReach + 0.5f)
                    hits.Add(new WillieHit { id = target.id, damage = tuning.grabDamage, effect = WillieEffect.Jolt, trick = Trick });
            }
            // Stalking is entered without calling Stalk, so the next trick or dash is chosen on
            // the following tick.
            if (timer >= trickEndAt) { Trick = WillieTrick.None; Enter(WillieState.Stalking); }
        }

        void Land(Vector3 me, IList<WilliePlayer> players)
        {
            // Walked backwards so RemoveAt does not skip an entry.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var p = pending[i];
                if (RunSeconds < p.at) continue;
                pending.RemoveAt(i);
                // With no players the landing is used up and hits nobody.
                if (players == null) continue;
                switch (p.trick)
                {
                    // An Anchor hits every player who is up within anchorRadius of the point, not
                    // only the target.
                    case WillieTrick.Anchor:
                        foreach (var q in players)
                            if (q.up && Flat(q.feet, p.point) <= tuning.anchorRadius)
                                hits.Add(new WillieHit { id = q.id, damage = tuning.anchorDamage, effect = WillieEffect.Jolt, trick = p.trick });
                        break;
                    case WillieTrick.Pie:
                        // A pie hits only its target, measured from where Willie stands now, not
                        // from the aimed point.
                        if (Find(players, p.target, out var pie) && pie.up &&
                            Flat(me, pie.feet) <= tuning.throwRange + tuning.pieSlack)
                            hits.Add(new WillieHit { id = pie.id, damage = 0f, effect = WillieEffect.Pie, trick = p.trick });
                        break;
                    // A bomb hits everyone who is up within bombRadius of the point.
                    case WillieTrick.Bomb:
                        foreach (var q in players)
                            if (q.up && Flat(q.feet, p.point) <= tuning.bombRadius)
                                hits.Add(new WillieHit { id = q.id, damage = tuning.bombDamage, effect = WillieEffect.Soot, trick = p.trick });
                        break;
                }
            }
        }

        /// <summary>Things of his that somebody has been told about and not yet been hit with.</summary>
        public int OnTheirWay => pending.Count;

        /// <summary>A player's id has changed: his target and anything on its way to
        /// them follow the new id.</summary>
        public void Renamed(ulong from, ulong to)
        {
            // Renaming from Nobody never gives him a target. Pending entries are matched on from
            // either way.
            if (from != Nobody && Target == from) Target = to;
            for (int i = 0; i < pending.Count; i++)
                if (pending[i].target == from) { var p = pending[i]; p.target = to; pending[i] = p; }
        }

        /// <summary>Starts a gag of this length while he is stalking. Returns false if not.</summary>
        public bool StartGag(WillieGag gag, float seconds)
        {
            // Gags start only from Stalking; any other state refuses them.
            if (gag == WillieGag.None || State != WillieState.Stalking) return false;
            // Lengths under 0.1 s are raised to 0.1.
            GagUnderWay = gag; gagFor = Mathf.Max(0.1f, seconds);
            Speed = 0f; Enter(WillieState.Gag);
            return true;
        }

        void Laugh(float dt, Vector3 me, IList<WilliePlayer> players)
        {
            // The laugh clock pauses while he is waking or tricking.
            if (State == WillieState.Waking || State == WillieState.Tricking) return;
            laughWait -= dt;
            if (laughWait > 0f) return;
            // The next wait is drawn even when nobody is near enough to hear, so that laugh is
            // simply lost.
            laughWait = NextLaugh();
            if (players == null) return;
            foreach (var q in players)
                if (q.up && Flat(me, q.feet) <= tuning.laughHeardDistance) { Laughed = true; return; }
        }

        /// <summary>
        /// If laughGapLatest is below laughGapEarliest, every wait is laughGapEarliest.
        /// </summary>
        float NextLaugh() => Mathf.Lerp(tuning.laughGapEarliest,
            Mathf.Max(tuning.laughGapEarliest, tuning.laughGapLatest), (float)random.NextDouble());

        /// <summary>
        /// Ranges ignore height.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

        static bool Find(IList<WilliePlayer> players, ulong id, out WilliePlayer found)
        {
            found = default(WilliePlayer); found.id = Nobody;
            if (players == null || id == Nobody) return false;
            foreach (var p in players) if (p.id == id) { found = p; return true; }
            return false;
        }

        /// <summary>
        /// A struct, so a changed copy has to be written back into the list, as Renamed does.
        /// </summary>
        struct Pending { public WillieTrick trick; public ulong target; public Vector3 point; public float at; }
    }
}
