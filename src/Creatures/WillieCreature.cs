/*
 * Creates and runs one roaming creature in the scene named "Mansion". A static hook makes a hidden
 * GameObject with a disabled NavMeshAgent and this component. Once a seed is found, the component
 * builds a plan and a WillieBrain from it. Each frame the server, or a single-player game, gathers
 * the players who are outside, ticks the brain, and turns the brain's one-frame flags into
 * movement, animation, sound and damage. Online, it then publishes a WillieNet snapshot through
 * CoopRun. Clients skip the brain entirely: they ease toward that snapshot and replay wakes, boat
 * rides, hops and laughs whenever the snapshot's byte counters change.
 */
using System.Collections;
using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using Husk.Items;
using Husk.Net;
using Husk.Player;
using Husk.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Husk.Creatures
{
    /// <summary>
    /// Willie Whistle, on the ground.
    /// He roams outside the house on a NavMesh, stalks players and plays tricks on them, wakes when
    /// someone takes his steam whistle or his time comes, and rides his steamboat.
    /// See WillieBrain for the decisions, WillieTrickShow for the tricks.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public class WillieCreature : MonoBehaviour
    {
        /// <summary>The running Willie, or null when he is not in this scene.</summary>
        public static WillieCreature Instance { get; private set; }

        /// <summary>Tests wake him the moment he is put down.</summary>
        public static bool TestWakeAtOnce;

        /// <summary>Tests use this instead of asking the scene for a seed.</summary>
        public static int TestSeed;

        /// <summary>
        /// Session-only latch: once a player sends Willie away he stays away for the rest of the
        /// session.  Cleared by ResetStatics.
        /// </summary>
        public static bool SentAway;

        /// <summary>Players the tests put in front of him, on top of the real ones.</summary>
        public static readonly List<WilliePlayer> TestPlayers = new List<WilliePlayer>();

        /// <summary>
        /// Shared hit buffer for CanSeeFrom. RaycastNonAlloc drops any hits beyond these 16.
        /// Because the buffer is static, every caller reuses it.
        /// </summary>
        static readonly RaycastHit[] sightHits = new RaycastHit[16];

        // -- static wiring and test reset ---------------------------------------

        private static bool hooked;

        /// <summary>
        /// Runs before any scene loads, so static values left over from an earlier play in the same
        /// domain start fresh: no stale Instance, no stale latch, and no leftover test players or
        /// seed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Instance = null;
            hooked = false;
            SentAway = false;
            TestWakeAtOnce = false;
            TestSeed = 0;
            TestPlayers.Clear();
        }

        /// <summary>
        /// Runs once the first scene has loaded, so that scene's sceneLoaded event has already gone
        /// by; the direct MaybeMake call covers it. The -= before += keeps exactly one subscription
        /// even if hooked was reset while the handler was still attached.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            MaybeMake(SceneManager.GetActiveScene());
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            MaybeMake(scene);
        }

        /// <summary>
        /// Makes at most one Willie, and only in a scene named "Mansion". If no NavMesh lies within
        /// 30 m of the first spot, no Willie is made for that scene.
        /// </summary>
        static void MaybeMake(Scene scene)
        {
            if (scene.name != "Mansion") return;
            if (Instance != null) return;

            // Test players held over from a previous run no longer count.
            TestPlayers.Clear();

            Vector2 s = WilliePlaces.Spots[0];
            // Only the presence of NavMesh is checked here; the sampled point is thrown away
            // because OnWake picks his real position later.
            if (!NavMesh.SamplePosition(new Vector3(s.x, 0f, s.y), out NavMeshHit _, 30f, NavMesh.AllAreas))
                return;
            // The object stays inactive while its components are added, so Awake runs only on
            // SetActive(true). By then the disabled agent already exists for GetComponent to find.
            var go = new GameObject("Willie");
            go.SetActive(false);
            // Moving him into the loaded scene ties his lifetime to that scene rather than to
            // whichever scene is active.
            SceneManager.MoveGameObjectToScene(go, scene);
            // Fifty metres below the first spot keeps him out of sight until OnWake warps him to
            // the wake spot.
            go.transform.position = new Vector3(s.x, -50f, s.y);
            go.AddComponent<NavMeshAgent>().enabled = false;
            go.AddComponent<WillieCreature>();
            go.SetActive(true);
        }

        // -- state --------------------------------------------------------------

        WillieTuning tuning;
        /// <summary>
        /// Null until MakePlan has a seed. Code that reads it checks for null, or runs only after
        /// planned is true.
        /// </summary>
        WillieBrain brain;
        NavMeshAgent agent;
        /// <summary>
        /// Stays null on a dedicated server, where Awake makes no sounds, body or loops.
        /// </summary>
        WillieSounds.Kit sounds;

        GameObject body;              // the model: the rig if the stock FBX made it through import,
        GameObject standInBody;       // or our own (null when the model is there)
        GameObject boat;
        WillieLook look;              // the rig's hand, when there is a rig
        Animator animator;
        /// <summary>
        /// Name hashes of the animator's parameters. A clip name the controller lacks is skipped
        /// instead of being sent to the animator.
        /// </summary>
        readonly HashSet<int> parameters = new HashSet<int>();
        WillieWhistle whistle;
        public readonly List<WillieTrick> TrickLog = new List<WillieTrick>();  // tests read this

        /// <summary>
        /// Seeded choices for wake time, wake spot and whistle spot. Valid only once planned is
        /// true.
        /// </summary>
        WilliePlaces.Plan plan;
        bool planned;
        /// <summary>
        /// When Awake ran. MakePlan waits up to two seconds from this moment for the scene's seed.
        /// </summary>
        float madeAt;

        // The gags: across the creek he runs out on thin air, looks down, drops and climbs out on the
        // far side (AirRun); where a thin wall makes the path round much longer he squeezes through it
        // (Squeeze).
        float nextGagLook;
        /// <summary>
        /// Start and end of the scripted gag path. When they are equal (both zero after a gag
        /// ends), MoveGag does nothing.
        /// </summary>
        Vector3 gagFrom, gagTo;
        /// <summary>
        /// While overrideWalk is set, Move walks to walkOverride instead of the brain's goal.
        /// LookForGags clears the flag at every look and whenever he is not stalking.
        /// </summary>
        Vector3 walkOverride;
        bool overrideWalk;
        float airRun;                                           // seconds of running on air

        /// <summary>
        /// The full air run therefore lasts airRun + LookHold + 0.5 s fall + 1.1 s climb, the same
        /// length LookForGags asks the brain for.
        /// </summary>
        const float LookHold = 0.49999997f;                     // seconds he keeps looking down before he drops

        /// <summary>
        /// Earliest time Walk may send a new destination; pathGoal is the goal it last sent.
        /// </summary>
        float nextPath;
        Vector3 pathGoal;

        bool whistleTaken;
        /// <summary>
        /// Set once the whistle object has been made, so ShowWhistle makes at most one per Willie,
        /// even after it is destroyed.
        /// </summary>
        bool whistleMade;

        // counters the clients follow
        byte wakes, boats, hops, laughs;
        float nextTell;

        // how the client shows him
        bool following;
        bool knownCounts;             // have we seen his counters once?
        WillieState followedState;
        WillieGag followedGag;
        float followedSpeed;
        bool followedWhistleTaken;
        /// <summary>
        /// 255 means no whistle spot is known yet; ShowWhistle treats it as no spot.
        /// </summary>
        byte followedWhistleSpot = 255;
        byte seenWakes, seenBoats, seenHops, seenLaughs;

        public const string PuffResource = "Creatures/Willie/Puff";

        /// <summary>
        /// Presentation state used by ShowBody and TimeInShownState, on both the server and
        /// clients.
        /// </summary>
        float nextWhistleMove;
        WillieState lastShown;
        float shownSince;
        float gagStartY;
        WillieGag lastGagShown;

        AudioSource whistleSource;
        AudioSource chugSource;
        AudioSource projectorSource;
        AudioLowPassFilter whistleMuffle;
        float nextToot;
        float nextWhistleCaption;

        /// <summary>
        /// Rebuilt every frame by PlayerAlone or PlayersOnline and handed to the brain. lastFeet
        /// and velocities keep per-id history for the speed estimate in Describe.
        /// </summary>
        readonly List<WilliePlayer> players = new List<WilliePlayer>();
        readonly Dictionary<ulong, Vector3> lastFeet = new Dictionary<ulong, Vector3>();
        readonly Dictionary<ulong, Vector3> velocities = new Dictionary<ulong, Vector3>();

        public WillieBrain Brain { get { return brain; } }

        public WillieTuning Tuning { get { return tuning; } }

        public WilliePlaces.Plan Plan { get { return plan; } }

        public bool Planned { get { return planned; } }

        /// <summary>What we are currently drawing.  On the server this is what he actually is.</summary>
        public WillieState State
        {
            // A client shows the state from the snapshot. Before a plan exists there is no brain,
            // so he reads as asleep.
            get
            {
                if (following) return followedState;
                if (brain == null) return WillieState.Asleep;
                return brain.State;
            }
        }

        /// <summary>The gag he is running, if any.</summary>
        public WillieGag Gag
        {
            // Same split as State: the followed gag on a client, the brain's gag on the server or
            // in single player.
            get
            {
                if (!following)
                {
                    if (brain == null) return WillieGag.None;
                    return brain.GagUnderWay;
                }
                return followedGag;
            }
        }

        public bool IsAwake { get { return State != WillieState.Asleep; } }
        /// <summary>
        /// Always false on a dedicated server, because no body is ever made there.
        /// </summary>
        public bool Visible { get { return body != null && body.activeSelf; } }

        /// <summary>The steam whistle he left somewhere.</summary>
        public WillieWhistle Whistle { get { return whistle; } }

        /// <summary>The loop playing his whistling.</summary>
        public AudioSource WhistleSource { get { return whistleSource; } }

        /// <summary>His sounds, or null before Awake has run.</summary>
        public WillieSounds.Kit SoundKit { get { return sounds; } }

        // -- what happened this session -------------------------------------------

        public int Hits { get; private set; }            // jokes that landed on somebody
        public int TricksStarted { get; private set; }   // jokes he decided on, hit or miss
        /// <summary>
        /// Counted wherever ShowWake runs, which includes clients replaying a wake from the
        /// snapshot.
        /// </summary>
        public int WakesShown { get; private set; }
        public int BoatRidesShown { get; private set; }
        /// <summary>
        /// Counted only where LookForGags starts a gag, which is the server or single player.
        /// </summary>
        public int GagsDone { get; private set; }

        /// <summary>One line under his feet in the editor, so you can see what he is doing.</summary>
        public string MarkLabel { get { return "WILLIE (" + State + ")"; } }

        /// <summary>
        /// Sets Instance and tunes the agent for a man-sized walker, but leaves the agent disabled.
        /// OnWake, PutAt or Walk enable it once he has a NavMesh point to warp to.
        /// </summary>
        void Awake()
        {
            Instance = this;
            madeAt = Time.time;
            tuning = WillieTuning.Load();
            agent = GetComponent<NavMeshAgent>();
            agent.radius = 0.35f;
            agent.height = 1.6f;
            agent.acceleration = 14f;
            agent.angularSpeed = 540f;
            agent.stoppingDistance = 0.8f;
            agent.autoBraking = true;
            agent.enabled = false;
            // A dedicated server has no one to see or hear him, so no sound kit, model or audio
            // loops are made there. The methods that use them return early when they are null.
            if (!CoopLaunch.IsDedicatedServer)
            {
                sounds = new WillieSounds.Kit(tuning.anchorWarningSeconds);
                MakeBody();
                MakeLoops();
            }
        }

        /// <summary>
        /// The whistle is not a child of Willie, so it must be destroyed explicitly. Instance is
        /// cleared only if it still points here.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (whistle != null) Destroy(whistle.gameObject);
        }

        /// <summary>
        /// True only once the network run object is spawned. Every CoopRun call in this class sits
        /// behind this check or runs after it.
        /// </summary>
        static bool Online
        {
            get { return GameManager.Online && CoopRun.Instance != null && CoopRun.Instance.IsSpawned; }
        }

        static bool IAmTheServer
        {
            get { return CoopNetwork.Instance != null && CoopNetwork.Instance.IsServer; }
        }

        /// <summary>
        /// Can be called every frame until it succeeds; once planned is set it returns at once. A
        /// test seed wins, then the scene's item seed. For example, with both at zero, a call at
        /// 1.5 s after Awake returns without a plan, and a call at 2.0 s falls back to
        /// Environment.TickCount.
        /// </summary>
        private void MakePlan()
        {
            if (planned) return;

            // The test seed first, then the scene's seed once it is up; after two seconds without
            // one, the machine's own clock.
            int seed = TestSeed;
            if (seed == 0 && ItemSpawner.Instance != null) seed = ItemSpawner.Instance.Seed;
            if (seed == 0 && Time.time - madeAt < 2f) return;
            if (seed == 0) seed = System.Environment.TickCount;

            plan = WilliePlaces.From(seed, tuning);
            // The brain gets the same seed as the plan, so one seed fixes both where he appears
            // and how he decides.
            brain = new WillieBrain(tuning, seed) { WakeAt = plan.wakeAt };
            planned = true;

            if (TestWakeAtOnce) brain.WakeNow();
        }

        // -- update -------------------------------------------------------------

        private void Update()
        {
            using (FrameSpikeLog.Timed("WillieCreature.Update"))
                UpdateTimed();
        }

        /// <summary>
        /// The order matters. An online client follows the snapshot and returns. The server plans,
        /// and while the game waits for everyone it only rebroadcasts. Single player plans and
        /// waits for play. Only then are players gathered and the brain ticked. The snapshot goes
        /// out last, so it carries this frame's state and counters.
        /// </summary>
        void UpdateTimed()
        {
            // Stepped on every machine that has a kit, including clients, before any early return.
            if (sounds != null) sounds.Step();

            if (GameManager.Online)
            {
                // Until CoopRun is spawned, an online game does nothing here at all.
                if (!Online) return;
                if (!IAmTheServer)
                {
                    FollowServer();
                    ShowWhistle();
                    Sounds();
                    return;
                }
                MakePlan();
                if (!planned) return;
                // While players are still joining, the brain is not ticked, but clients still get
                // a snapshot.
                if (GameManager.WaitingForEveryone)
                {
                    TellTheOthers();
                    return;
                }
                PlayersOnline();
            }
            else
            {
                MakePlan();
                if (!planned) return;
                if (!GameManager.IsPlaying)
                {
                    // not playing: he stands still
                    if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
                    return;
                }
                PlayerAlone();
            }

            // Lets a test flag that is set after the plan was made still wake him.
            if (TestWakeAtOnce && !brain.Awake) brain.WakeNow();
            Think();
            ShowWhistle();
            ShowBody();
            Sounds();

            if (GameManager.Online) TellTheOthers();
        }

        // -- who is out there ---------------------------------------------------

        void PlayerAlone()
        {
            // The local player always has id 0. He counts only when he is away from the house and
            // not in a safe seat. Test players are added without those checks.
            players.Clear();
            PlayerController me = LocalPlayer.Controller;
            if (me != null && !HouseZone.IsNear(me.transform.position) && !SafeSeat.IsSafe(0ul))
                players.Add(Describe(0ul, me.transform.position));
            players.AddRange(TestPlayers);
        }

        /// <summary>
        /// Only spawned players who are up count. Anyone near the house, aboard the plane or in a
        /// safe seat is left out, so the brain never sees them.
        /// </summary>
        void PlayersOnline()
        {
            players.Clear();
            foreach (NetPlayer p in NetPlayer.All)
            {
                if (!p.IsSpawned || p.State != RunPlayerState.Up) continue;
                if (HouseZone.IsNear(p.transform.position)) continue;
                if (GameManager.Instance != null && GameManager.Instance.Plane.IsAboard(p.OwnerClientId)) continue;
                if (SafeSeat.IsSafe(p.OwnerClientId)) continue;
                players.Add(Describe(p.OwnerClientId, p.transform.position));
            }
            players.AddRange(TestPlayers);
        }

        /// <summary>
        /// Estimates horizontal velocity from the change in feet since last frame. For example, 0.1
        /// m moved in 0.02 s gives 5 m/s, and the stored value moves 20% of the way toward that
        /// each frame. A player seen for the first time, or a jump above 12 m/s, counts as zero.
        /// Feet are recorded every call, even when deltaTime is zero.
        /// </summary>
        WilliePlayer Describe(ulong id, Vector3 feet)
        {
            Vector3 velocity = Vector3.zero;
            Vector3 last;
            if (lastFeet.TryGetValue(id, out last) && Time.deltaTime > 0f)
            {
                Vector3 now = (feet - last) / Time.deltaTime;
                now.y = 0f;
                if (now.magnitude > 12f) now = Vector3.zero;   // a teleport, not a run
                Vector3 before;
                velocity = Vector3.Lerp(velocities.TryGetValue(id, out before) ? before : now, now, 0.2f);
            }
            lastFeet[id] = feet;
            velocities[id] = velocity;
            return new WilliePlayer
            {
                id = id,
                feet = feet,
                velocity = velocity,
                up = true,
                shaded = !MoonCover.InMoonlight(feet, 6f),
                seen = CanSeeFrom(transform.position, feet),
            };
        }

        /// <summary>Whether his eyes at <paramref name="me"/> can see someone standing at <paramref name="feet"/>.</summary>
        public static bool CanSeeFrom(Vector3 me, Vector3 feet)
        {
            Vector3 eye = me + Vector3.up * 1.3f;
            Vector3 toward = feet + Vector3.up * 1.2f - eye;
            float distance = toward.magnitude;
            if (distance < 0.1f) return true;
            int count = Physics.RaycastNonAlloc(eye, toward / distance, sightHits, distance, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider c = sightHits[i].collider;
                if (c == null || c is CharacterController || c.GetComponentInParent<PlayerController>() != null) continue;
                // loose props do not block the view
                if (c.attachedRigidbody == null || c.attachedRigidbody.isKinematic) return false;
            }
            return true;
        }

        // -- the server's thinking ------------------------------------------------

        void Think()
        {
            // Called before the sent-away latch empties the list, so the brain still hears that
            // someone went out even when he will target nobody.
            if (players.Count > 0) brain.SomeoneWentOut();
            if (SentAway) players.Clear();

            bool hunt = Hunt.IsOn;
            // Counts as arrived within stoppingDistance plus 0.4 m of the destination, which is
            // 1.2 m with the 0.8 m set in Awake.
            bool arrived = agent.enabled && agent.isOnNavMesh && !agent.pathPending
                && agent.remainingDistance <= agent.stoppingDistance + 0.4f;
            WillieState before = brain.State;
            brain.Tick(Time.deltaTime, transform.position, players, hunt, arrived);

            // The brain's flags describe only this Tick. Each one is acted on here, and the
            // matching counter goes up so clients replay the event from the next snapshot.
            if (brain.WokeNow) OnWake();
            if (brain.BoatCalled) { boats++; BoatIn(); }
            if (brain.HoppedOff) { hops++; BoatOff(); }
            if (brain.Laughed) { laughs++; Laugh(); }
            // A trick is shown on this machine and also sent to clients with its target, landing
            // point and flight time.
            if (brain.Started.trick != WillieTrick.None)
            {
                WillieTrickStart started = brain.Started;
                TricksStarted++;
                TrickLog.Add(started.trick);
                ShowTrick(started.trick, started.target, started.point, started.landsIn);
                if (Online) CoopRun.Instance.ServerWillieTrick((byte)started.trick, started.target, started.point, started.landsIn);
            }
            foreach (WillieHit h in brain.Hits) Hit(h);

            if (brain.State != before) FrameSpikeLog.Mark("Willie: " + brain.State);
            // Clearing the gag ends once the gag is over stops MoveGag from reusing a stale path
            // when the next gag begins.
            if (before == WillieState.Gag && brain.State != WillieState.Gag) gagFrom = gagTo = Vector3.zero;

            // Runs after Tick so it sees this frame's state, and before Move so an override or a
            // new gag takes effect this frame.
            LookForGags();
            Move();
        }

        /// <summary>
        /// Puts him at the planned wake spot, snapped to NavMesh within 30 m if possible, and then
        /// enables and warps the agent. The whistle vanishes only when it was the whistle that woke
        /// him.
        /// </summary>
        void OnWake()
        {
            Vector2 s = WilliePlaces.Spots[plan.wakeSpot];
            Vector3 at = new Vector3(s.x, 0f, s.y);
            NavMeshHit near;
            if (NavMesh.SamplePosition(at, out near, 30f, NavMesh.AllAreas)) at = near.position;
            transform.position = at;
            agent.enabled = true;
            agent.Warp(at);
            wakes++;
            if (brain.WokenByWhistle && whistle != null)
            {
                Destroy(whistle.gameObject);
                whistle = null;
            }
            ShowWake();
        }

        /// <summary>
        /// Runs only while stalking, at most every 0.4 s, and each look first drops the last walk
        /// override. It does nothing when the target is no longer in the players list, for example
        /// after going into the house.
        /// </summary>
        void LookForGags()
        {
            if (brain.State != WillieState.Stalking)
            {
                overrideWalk = false;
                return;
            }
            if (Time.time < nextGagLook) return;
            nextGagLook = Time.time + 0.4f;
            overrideWalk = false;

            WilliePlayer target = default(WilliePlayer);
            bool found = false;
            foreach (WilliePlayer p in players)
            {
                if (p.id == brain.Target)
                {
                    target = p;
                    found = true;
                }
            }
            if (!found) return;

            Vector3 me = transform.position;
            Vector2 from = new Vector2(me.x, me.z);
            Vector2 to = new Vector2(target.feet.x, target.feet.z);

            // Across the creek: walk up to the near edge, then run out on air.
            Vector2 edge, far;
            // The creek test comes first. Within 1.6 m of the near edge he starts the air run;
            // farther away he walks to the edge, and the next look tries again.
            if (WilliePlaces.AcrossTheCreek(from, to, tuning.airRunNearEdge, out edge, out far))
            {
                if (Vector2.Distance(from, edge) <= 1.6f)
                {
                    gagFrom = new Vector3(edge.x, me.y, edge.y);
                    gagTo = new Vector3(far.x, me.y, far.y);
                    NavMeshHit landed;
                    if (NavMesh.SamplePosition(gagTo, out landed, 3f, NavMesh.AllAreas)) gagTo = landed.position;
                    // He runs 60% of the gap. For example, a 10 m gap at airRunSpeed 4 gives 1.5 s
                    // of running. The gag then lasts 1.5 + ~0.5 + 0.5 + 1.1 = 3.6 s.
                    airRun = Vector2.Distance(edge, far) * 0.6f / tuning.airRunSpeed;
                    // The brain may refuse a gag. In that case nothing changes and the ends stay
                    // set for MoveGag to ignore.
                    if (brain.StartGag(WillieGag.AirRun, airRun + LookHold + 0.5f + 1.1f))
                    {
                        GagsDone++;
                        StartAirRun();
                    }
                }
                else
                {
                    overrideWalk = true;
                    walkOverride = new Vector3(edge.x, me.y, edge.y);
                }
                return;
            }

            // Close by but a long way round: squeeze through the thin wall between.
            float straight = Vector2.Distance(from, to);
            // A squeeze is tried only within 14 m in a straight line, and only with an agent on
            // NavMesh to plan from.
            if (straight > 14f || !agent.enabled || !agent.isOnNavMesh) return;
            NavMeshHit goal;
            if (!NavMesh.SamplePosition(target.feet, out goal, 2f, NavMesh.AllAreas)) return;
            var path = new NavMeshPath();
            // A failed or partial path counts as infinitely long, so a target the NavMesh cannot
            // reach at all always qualifies for a squeeze.
            float around = NavMesh.CalculatePath(agent.nextPosition, goal.position, NavMesh.AllAreas, path)
                && path.status == NavMeshPathStatus.PathComplete
                ? PathLength(path) : float.MaxValue;
            // For example, with straight = 8 m and squeezeDetour = 3, he squeezes only when the
            // way round is at least 24 m.
            if (around < straight * tuning.squeezeDetour) return;

            Vector3 beyond;
            float wall;
            if (!ThinWallAhead(me, to - from, out beyond, out wall)) return;
            // A wall more than 2.2 m ahead is first approached to within half a metre. The squeeze
            // itself starts on a later look.
            if (wall > 2.2f)
            {
                overrideWalk = true;
                walkOverride = me + new Vector3(to.x - from.x, 0f, to.y - from.y).normalized * (wall - 0.5f);
                return;
            }
            gagFrom = me;
            gagTo = beyond;
            if (brain.StartGag(WillieGag.Squeeze, tuning.squeezeSeconds))
            {
                GagsDone++;
                StartSqueeze();
            }
        }

        /// <summary>
        /// Sums the straight legs between corners. A path with fewer than two corners has length 0.
        /// </summary>
        static float PathLength(NavMeshPath path)
        {
            float length = 0f;
            for (int i = 1; i < path.corners.Length; i++)
                length += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            return length;
        }

        /// <summary>
        /// Looks for something at most 6 m ahead, 0.7 m up, that is no taller than 2.5 m and about
        /// 0.6 m thick at most, with walkable NavMesh 1 m past its face. The landing must be
        /// outside the house and inside the bounds -385 to 400 on x and z. distance is how far
        /// ahead the wall's face is.
        /// </summary>
        static bool ThinWallAhead(Vector3 me, Vector2 towards, out Vector3 landing, out float distance)
        {
            landing = default(Vector3);
            distance = 0f;
            if (towards.sqrMagnitude < 0.01f) return false;
            Vector3 dir = new Vector3(towards.x, 0f, towards.y).normalized;

            RaycastHit front;
            if (!Physics.Raycast(me + Vector3.up * 0.7f, dir, out front, 6f, Physics.AllLayers, QueryTriggerInteraction.Ignore)) return false;
            if (front.collider is CharacterController || front.collider.bounds.size.y > 2.5f) return false;

            RaycastHit back;
            // Casts back from 0.6 m past the face. A ray that starts inside a collider does not
            // hit it, so a thicker wall gives no back hit and the method returns false.
            if (!Physics.Raycast(front.point + dir * 0.6f, -dir, out back, 0.6f, Physics.AllLayers, QueryTriggerInteraction.Ignore)) return false;
            if (Vector3.Distance(front.point, back.point) > 0.6f) return false;

            Vector3 past = front.point + dir * 1f;
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(new Vector3(past.x, me.y, past.z), out hit, 1f, NavMesh.AllAreas)) return false;
            if (WilliePlaces.InHouse(new Vector2(hit.position.x, hit.position.z), 1f)) return false;
            if (hit.position.x < -385f || hit.position.x > 400f || hit.position.z < -385f || hit.position.z > 400f) return false;

            landing = hit.position;
            distance = front.distance;
            return true;
        }

        /// <summary>
        /// The agent is off while he is asleep and during gags, which are moved by script. In the
        /// standing states it is stopped and he turns toward the brain's goal. In the walking
        /// states it follows the goal or the override, with snappier acceleration while dashing.
        /// </summary>
        void Move()
        {
            switch (brain.State)
            {
                case WillieState.Asleep:
                    if (agent.enabled) agent.enabled = false;
                    return;
                case WillieState.Waking:
                case WillieState.BoatPopping:
                case WillieState.HoppingOff:
                case WillieState.Tricking:
                    if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
                    Face(new Vector3(brain.Goal.x, 0f, brain.Goal.y), 600f);
                    return;
                case WillieState.Wandering:
                case WillieState.Stalking:
                case WillieState.Dashing:
                {
                    // The brain's goal is two-dimensional (x and z); his current height fills in
                    // y.
                    Vector3 goal = overrideWalk ? walkOverride : new Vector3(brain.Goal.x, transform.position.y, brain.Goal.y);
                    agent.acceleration = brain.State == WillieState.Dashing ? 30f : 14f;
                    Walk(goal, brain.Speed);
                    return;
                }
                case WillieState.Gag:
                    if (agent.enabled) agent.enabled = false;
                    MoveGag(brain.GagUnderWay, brain.TimeInState);
                    return;
            }
        }

        /// <summary>
        /// After a gag turned the agent off, this re-enables it at the nearest NavMesh point within
        /// 4 m, or does nothing if there is none. The goal is pushed out of the house first.
        /// Repathing is throttled: a goal drifting 0.5 m between frames waits for the 0.4 s timer,
        /// while a jump of 2 m repaths at once. If no NavMesh lies within 6 m of the goal, the old
        /// destination stands.
        /// </summary>
        void Walk(Vector3 where, float speed)
        {
            if (!agent.enabled)
            {
                NavMeshHit near;
                if (!NavMesh.SamplePosition(transform.position, out near, 4f, NavMesh.AllAreas)) return;
                agent.enabled = true;
                agent.Warp(near.position);
            }
            if (!agent.isOnNavMesh) return;

            // Speed is clamped to at least 0.1 so the agent stays valid, but a requested speed of
            // 0.01 or less stops him outright.
            agent.speed = Mathf.Max(0.1f, speed);
            agent.isStopped = speed <= 0.01f;
            Vector2 outside = WilliePlaces.OutOfTheHouse(new Vector2(where.x, where.z));
            where = new Vector3(outside.x, where.y, outside.y);

            // Repath at most every 0.4 s unless the goal moved by more than a metre.
            if (Time.time < nextPath && (where - pathGoal).sqrMagnitude <= 1f) return;
            nextPath = Time.time + 0.4f;
            pathGoal = where;
            NavMeshHit hit;
            if (NavMesh.SamplePosition(where, out hit, 6f, NavMesh.AllAreas)) agent.SetDestination(hit.position);
        }

        /// <summary>
        /// Turns only around the vertical axis, by at most degreesPerSecond times the frame time. A
        /// target within 0.1 m leaves him as he is.
        /// </summary>
        void Face(Vector3 at, float degreesPerSecond)
        {
            Vector3 toward = at - transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toward), degreesPerSecond * Time.deltaTime);
        }

        /// <summary>
        /// t is the brain's time in the gag state. He always faces from the start of the gag path
        /// to its end, then follows either the squeeze curve or the air-run phases.
        /// </summary>
        void MoveGag(WillieGag gag, float t)
        {
            if (gagFrom == gagTo) return;
            Vector3 ahead = gagTo - gagFrom;
            ahead.y = 0f;
            if (ahead.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(ahead);

            if (gag == WillieGag.Squeeze)
            {
                // For example, with squeezeSeconds = 2 he stands still until about 0.42 s (21%),
                // slides through the wall, and arrives at about 1.58 s (79%).
                float k = Mathf.InverseLerp(0.25f, 0.95f, t * 1.2f / Mathf.Max(0.1f, tuning.squeezeSeconds));
                transform.position = Vector3.Lerp(gagFrom, gagTo, Mathf.SmoothStep(0f, 1f, k));
                return;
            }

            // Air run: out over the gap, hang there looking down, drop, then climb out on the far side.
            Vector3 stop = Vector3.Lerp(gagFrom, gagTo, 0.6f);
            stop.y = gagFrom.y;
            if (t < airRun)
            {
                transform.position = Vector3.Lerp(gagFrom, stop, t / Mathf.Max(0.01f, airRun));
                return;
            }
            if (t < airRun + LookHold)
            {
                transform.position = stop;
                return;
            }
            if (t < airRun + LookHold + 0.5f)
            {
                float fall = (t - airRun - LookHold) / 0.5f;
                // He falls 1.6 m along a t² curve over half a second, so the drop speeds up like a
                // real fall.
                transform.position = stop + Vector3.down * 1.6f * fall * fall;
                return;
            }
            float climb = Mathf.Clamp01((t - airRun - LookHold - 0.5f) / 1.1f);
            // The climb goes from the bottom of the fall to the landing point over 1.1 s, eased at
            // both ends.
            transform.position = Vector3.Lerp(stop + Vector3.down * 1.6f, gagTo, Mathf.SmoothStep(0f, 1f, climb));
        }

        /// <summary>
        /// Every hit is counted. Online, damage and effect go to the target through CoopRun.
        /// Offline, only id 0, the local player, takes damage and effects; test players' hits are
        /// only counted.
        /// </summary>
        void Hit(WillieHit h)
        {
            Hits++;
            if (Online)
            {
                if (h.damage > 0f) CoopRun.Instance.ServerDamage(h.id, h.damage, DeathCause.Willie);
                if (h.effect != 0) CoopRun.Instance.ServerWillieEffect(h.id, (byte)h.effect);
                return;
            }
            PlayerController me = LocalPlayer.Controller;
            if (h.id != 0ul || me == null) return;
            PlayerHealth health = me.GetComponent<PlayerHealth>();
            if (health != null && h.damage > 0f) health.Damage(h.damage, DeathCause.Willie);
            WillieEffects.OnMe(h.effect);
        }

        /// <summary>Plays a trick where everyone can see it: his move, what he holds, and what flies.</summary>
        public void ShowTrick(WillieTrick trick, ulong target, Vector3 point, float landsIn)
        {
            string move;
            WillieHeld held = WillieHeld.None;
            float release;
            switch (trick)
            {
                case WillieTrick.Anchor:
                    move = WillieClips.ThrowAnchor;
                    release = WillieClips.AnchorCallSeconds;
                    break;
                case WillieTrick.Knife:
                    move = WillieClips.Stab;
                    held = WillieHeld.Knife;
                    release = WillieClips.StabHitSeconds;
                    break;
                case WillieTrick.Grab:
                    move = WillieClips.Stretch;
                    release = WillieClips.StretchGrabSeconds;
                    break;
                case WillieTrick.Pie:
                    move = WillieClips.Toss;
                    held = WillieHeld.Pie;
                    release = WillieClips.TossReleaseSeconds;
                    break;
                case WillieTrick.Bomb:
                    move = WillieClips.Toss;
                    held = WillieHeld.Bomb;
                    release = WillieClips.TossReleaseSeconds;
                    break;
                case WillieTrick.Peel:
                    move = WillieClips.Drop;
                    held = WillieHeld.BananaPeel;
                    release = WillieClips.DropReleaseSeconds;
                    break;
                default:
                    move = WillieClips.Drop;
                    held = WillieHeld.Tacks;
                    release = WillieClips.DropReleaseSeconds;
                    break;
            }
            Trigger(move);
            if (look != null && held != WillieHeld.None)
            {
                look.Hold(held);
                StartCoroutine(HoldUntil(trick == WillieTrick.Knife ? WillieClips.KnifeAwaySeconds : release));
            }
            if (CoopLaunch.IsDedicatedServer) return;
            // Peel and Tacks are dropped from 0.3 m up; everything else leaves the hand at 1.3 m,
            // slightly forward and to his right.
            Vector3 hand = transform.position
                + Vector3.up * (trick == WillieTrick.Peel || trick == WillieTrick.Tacks ? 0.3f : 1.3f)
                + transform.forward * 0.35f + transform.right * 0.25f;
            WillieTrickShow.Make(trick, hand, point, landsIn, release, look != null, tuning, sounds);
        }

        /// <summary>
        /// Empties his hand after the wait, provided the rig still exists.
        /// </summary>
        IEnumerator HoldUntil(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (look != null) look.Hold(WillieHeld.None);
        }

        // -- the steam whistle ----------------------------------------------------

        public void WhistleTakenAlone()
        {
            if (brain != null) brain.WhistleTaken();
            whistleTaken = true;
        }

        /// <summary>
        /// Only the first pickup counts. The flag goes out in the next snapshot, so clients remove
        /// their copies of the whistle.
        /// </summary>
        public void ServerWhistleTaken(ulong who)
        {
            if (whistleTaken) return;
            whistleTaken = true;
            if (brain != null) brain.WhistleTaken();
            Debug.Log("[HUSK Willie] Player " + who + " picked up the steam whistle: he wakes.");
        }

        /// <summary>
        /// A plan is made first so the brain exists. During the first two seconds without a seed,
        /// MakePlan can still return empty-handed, and then nothing wakes.
        /// </summary>
        public void WakeNow()
        {
            MakePlan();
            if (brain != null) brain.WakeNow();
        }

        /// <summary>
        /// Snaps to NavMesh within 6 m when possible, otherwise uses the point as given. The agent
        /// is then enabled and warped there.
        /// </summary>
        public void PutAt(Vector3 near)
        {
            Vector3 at = near;
            NavMeshHit hit;
            if (NavMesh.SamplePosition(near, out hit, 6f, NavMesh.AllAreas)) at = hit.position;
            transform.position = at;
            if (!agent.enabled) agent.enabled = true;
            agent.Warp(at);
        }

        /// <summary>
        /// Not on a dedicated server. The spot comes from the plan here, or from the snapshot on a
        /// client. Once the whistle is taken, any copy is destroyed. Otherwise one whistle is made,
        /// snapped to NavMesh within 30 m and then dropped onto whatever lies within 4 m below a
        /// point 2 m above.
        /// </summary>
        void ShowWhistle()
        {
            if (CoopLaunch.IsDedicatedServer) return;
            int spot;
            if (!following) spot = planned ? plan.whistleSpot : -1;
            else spot = followedWhistleSpot != 255 ? followedWhistleSpot : -1;
            bool taken = following ? followedWhistleTaken : whistleTaken;
            if (taken || spot < 0)
            {
                if (whistle != null && taken)
                {
                    Destroy(whistle.gameObject);
                    whistle = null;
                }
                return;
            }
            if (whistle != null || whistleMade) return;
            whistleMade = true;

            Vector2 s = WilliePlaces.Spots[spot];
            Vector3 at = new Vector3(s.x, 0f, s.y);
            NavMeshHit near;
            if (NavMesh.SamplePosition(at, out near, 30f, NavMesh.AllAreas)) at = near.position;
            RaycastHit ground;
            if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out ground, 4f, Physics.AllLayers, QueryTriggerInteraction.Ignore)) at = ground.point;
            whistle = WillieWhistle.Make(at);
            // Put in Willie's scene so it unloads with him instead of staying in the active scene.
            SceneManager.MoveGameObjectToScene(whistle.gameObject, gameObject.scene);
        }

        // -- the network ----------------------------------------------------------

        void TellTheOthers()
        {
            if (!Online) return;
            WillieNet sent = CoopRun.Instance.Willie.Value;
            if (Time.unscaledTime < nextTell && sent.state == (byte)brain.State && sent.whistleTaken == whistleTaken) return;
            nextTell = Time.unscaledTime + 0.05f;
            CoopRun.Instance.ServerSetWillie(new WillieNet
            {
                active = true,
                whistleSpot = (byte)plan.whistleSpot,
                whistleTaken = whistleTaken,
                position = transform.position,
                yaw = transform.eulerAngles.y,
                state = (byte)brain.State,
                gag = (byte)brain.GagUnderWay,
                speed = ShownSpeed,
                wakes = wakes,
                boats = boats,
                hops = hops,
                laughs = laughs,
            });
        }

        /// <summary>
        /// The whistle fields are copied even from an inactive snapshot. On the first active
        /// snapshot the agent is turned off and he snaps into place. After that he snaps only when
        /// more than 5 m off.
        /// </summary>
        void FollowServer()
        {
            WillieNet net = CoopRun.Instance.Willie.Value;
            followedWhistleSpot = net.whistleSpot;
            followedWhistleTaken = net.whistleTaken;
            if (!net.active) return;

            if (!following)
            {
                following = true;
                agent.enabled = false;
                transform.position = net.position;
            }
            if ((net.position - transform.position).sqrMagnitude > 25f) transform.position = net.position;
            // Frame-rate independent easing. At 60 fps k is about 0.18, so he covers nearly a
            // fifth of the remaining gap each frame.
            float k = 1f - Mathf.Exp(-12f * Time.deltaTime);
            transform.position = Vector3.Lerp(transform.position, net.position, k);
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, net.yaw, 0f), k);
            followedState = (WillieState)net.state;
            followedGag = (WillieGag)net.gag;
            followedSpeed = net.speed;

            // The first snapshot only records the counters, so a player joining late does not
            // replay old wakes or boat rides. Several events between two snapshots replay once.
            if (knownCounts)
            {
                if (net.wakes != seenWakes)
                {
                    transform.position = net.position;
                    ShowWake();
                }
                if (net.boats != seenBoats) BoatIn();
                if (net.hops != seenHops) BoatOff();
                if (net.laughs != seenLaughs) Laugh();
            }
            else if (net.state != 0)
            {
                Trigger(WillieClips.Whistle);
            }
            knownCounts = true;
            seenWakes = net.wakes;
            seenBoats = net.boats;
            seenHops = net.hops;
            seenLaughs = net.laughs;
            ShowBody();
        }

        /// <summary>
        /// The speed the animator sees. In a squeeze it is a fixed 1, in an air run it is
        /// airRunSpeed, and otherwise it is the agent's horizontal speed, or 0 when the agent is
        /// off or stopped.
        /// </summary>
        float ShownSpeed
        {
            get
            {
                if (following) return followedSpeed;
                if (brain == null) return 0f;
                if (brain.State == WillieState.Gag)
                    return brain.GagUnderWay != WillieGag.AirRun ? 1f : tuning.airRunSpeed;
                if (!agent.enabled || !agent.isOnNavMesh || agent.isStopped) return 0f;
                Vector3 v = agent.velocity;
                v.y = 0f;
                return v.magnitude;
            }
        }

        // -- the model ------------------------------------------------------------

        void MakeBody()
        {
            var prefab = Resources.Load<GameObject>(WillieClips.BodyResource);
            if (prefab != null)
            {
                body = Instantiate(prefab, transform);
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = Quaternion.identity;
                look = body.GetComponent<WillieLook>();
                animator = body.GetComponentInChildren<Animator>();
                if (animator != null)
                {
                    // The clips move him on the floor; our NavMesh agent does the moving.
                    animator.applyRootMotion = false;
                    foreach (var p in animator.parameters) parameters.Add(p.nameHash);
                }
            }
            else
            {
                // A stand-in anyway, so a botched import still shows him.
                body = standInBody = StandIn();
            }
            foreach (var r in body.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // No colliders on the model.
            foreach (var c in body.GetComponentsInChildren<Collider>(true)) Destroy(c);
            body.SetActive(false);
        }

        /// <summary>
        /// Builds a figure from primitives: shape, local position, scale and material per part.
        /// Colliders are stripped. ShowBody squashes its scale during a squeeze.
        /// </summary>
        GameObject StandIn()
        {
            var root = new GameObject("Willie (stand-in)");
            root.transform.SetParent(transform, false);

            Material black = WillieTrickShow.Flat(new Color(0.06f, 0.06f, 0.06f));
            Material skin = WillieTrickShow.Flat(new Color(0.88f, 0.88f, 0.86f));
            Material rust = WillieTrickShow.Flat(new Color(0.45f, 0.45f, 0.45f));

            var parts = new[]
            {
                (PrimitiveType.Capsule, new Vector3(0f, 0.78f, 0f), new Vector3(0.42f, 0.38f, 0.36f), black),
                (PrimitiveType.Cylinder, new Vector3(0f, 0.55f, 0f), new Vector3(0.46f, 0.12f, 0.40f), rust),
                (PrimitiveType.Sphere, new Vector3(0f, 1.32f, 0f), new Vector3(0.42f, 0.40f, 0.40f), black),
                (PrimitiveType.Sphere, new Vector3(0f, 1.27f, 0.12f), new Vector3(0.30f, 0.24f, 0.22f), skin),
                (PrimitiveType.Sphere, new Vector3(0f, 1.25f, 0.26f), new Vector3(0.07f, 0.06f, 0.07f), black),
                (PrimitiveType.Capsule, new Vector3(-0.10f, 0.22f, 0f), new Vector3(0.08f, 0.24f, 0.08f), black),
                (PrimitiveType.Capsule, new Vector3(0.10f, 0.22f, 0f), new Vector3(0.08f, 0.24f, 0.08f), black),
                (PrimitiveType.Sphere, new Vector3(-0.10f, 0.04f, 0.06f), new Vector3(0.16f, 0.08f, 0.22f), rust),
                (PrimitiveType.Sphere, new Vector3(0.10f, 0.04f, 0.06f), new Vector3(0.16f, 0.08f, 0.22f), rust),
            };
            foreach (var (type, at, size, mat) in parts)
            {
                var p = GameObject.CreatePrimitive(type);
                Destroy(p.GetComponent<Collider>());
                p.transform.SetParent(root.transform, false);
                p.transform.localPosition = at;
                p.transform.localScale = size;
                p.GetComponent<Renderer>().sharedMaterial = mat;
            }
            return root;
        }

        GameObject MakeBoat()
        {
            GameObject go;
            var prefab = Resources.Load<GameObject>(WillieClips.BoatResource);
            if (prefab != null)
            {
                go = Instantiate(prefab);
            }
            else
            {
                go = new GameObject("Willie's steamboat (stand-in)");
                Material hull = WillieTrickShow.Flat(new Color(0.85f, 0.85f, 0.83f));
                Material black = WillieTrickShow.Flat(new Color(0.07f, 0.07f, 0.07f));
                Material grey = WillieTrickShow.Flat(new Color(0.4f, 0.4f, 0.4f));

                var parts = new[]
                {
                    (PrimitiveType.Cube, new Vector3(0f, 0.25f, 0f), new Vector3(1.1f, 0.5f, 2.6f), hull),
                    (PrimitiveType.Cube, new Vector3(0f, 0.75f, -0.7f), new Vector3(0.9f, 0.5f, 0.7f), grey),
                    (PrimitiveType.Cylinder, new Vector3(0f, 1.4f, -0.7f), new Vector3(0.22f, 0.5f, 0.22f), black),
                    (PrimitiveType.Cylinder, new Vector3(0f, 0.4f, -1.45f), new Vector3(0.9f, 0.08f, 0.9f), black),
                };
                foreach (var (type, at, size, mat) in parts)
                {
                    var p = GameObject.CreatePrimitive(type);
                    Destroy(p.GetComponent<Collider>());
                    p.transform.SetParent(go.transform, false);
                    p.transform.localPosition = at;
                    p.transform.localScale = size;
                    // the paddle wheel stands on its edge at the stern
                    if (type == PrimitiveType.Cylinder && at.z < -1f)
                        p.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    p.GetComponent<Renderer>().sharedMaterial = mat;
                }
            }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Destroy(c);
            WillieBoatLook boatLook = go.GetComponent<WillieBoatLook>();
            if (boatLook != null) boatLook.Chugging = true;
            return go;
        }

        /// <summary>
        /// The helm's height above the boat's root, or the default deck height when there is no
        /// boat or no helm.
        /// </summary>
        private float DeckLift
        {
            get
            {
                if (boat == null) return WillieClips.BoatDeckHeight;
                var helm = boat.transform.Find(WillieClips.BoatHelm);
                return helm != null ? helm.position.y - boat.transform.position.y : WillieClips.BoatDeckHeight;
            }
        }

        void Puff(Vector3 at)
        {
            if (CoopLaunch.IsDedicatedServer) return;
            var prefab = Resources.Load<GameObject>(PuffResource);
            if (prefab == null) return;
            Destroy(Instantiate(prefab, at, Quaternion.identity), 2f);
        }

        /// <summary>
        /// Runs on the server from OnWake and on clients from a counter change. It plays the
        /// whistle animation, a puff, a far-carrying captioned blast and a shorter puff sound.
        /// </summary>
        void ShowWake()
        {
            WakesShown++;
            Trigger(WillieClips.Whistle);
            Puff(transform.position);
            if (sounds == null) return;
            AudioSource blast = OneShotAudio.Play(sounds.Get(WillieSounds.Kit.Sound.Blast), transform.position + Vector3.up * 2f,
                1f, 1f, tuning.blastHeardDistance, 0f, 0.6f, SoundKind.Effects);
            Subtitles.Caption("willie-blast", blast, false, -1f);
            OneShotAudio.Play(sounds.Get(WillieSounds.Kit.Sound.Puff), transform.position + Vector3.up,
                0.8f, 1f, 30f, 0f, 1f, SoundKind.Effects);
        }

        /// <summary>
        /// Replaces any boat already there, puffs, and plays a captioned toot heard to 220 m. The
        /// next random toot from Sounds comes 3 to 5 s later.
        /// </summary>
        void BoatIn()
        {
            BoatRidesShown++;
            SetBool(WillieClips.Steering, true);
            if (CoopLaunch.IsDedicatedServer) return;
            if (boat != null) Destroy(boat);
            boat = MakeBoat();
            boat.transform.SetParent(transform, false);
            boat.transform.localPosition = Vector3.zero;
            Puff(transform.position);
            if (sounds == null) return;
            OneShotAudio.Play(sounds.Get(WillieSounds.Kit.Sound.Puff), transform.position + Vector3.up,
                0.9f, 1f, 40f, 0f, 1f, SoundKind.Effects);
            Subtitles.Caption("willie-toot", OneShotAudio.Play(sounds.Get(WillieSounds.Kit.Sound.Toot), transform.position + Vector3.up * 2f,
                1f, 1f, 220f, 0f, 1f, SoundKind.Effects), false, -1f);
            nextToot = Time.time + Random.Range(3f, 5f);
        }

        /// <summary>
        /// The field is cleared at once, so ShowBody does not destroy the departing boat when he
        /// leaves the boat states.
        /// </summary>
        void BoatOff()
        {
            SetBool(WillieClips.Steering, false);
            if (boat == null) return;
            StartCoroutine(BoatAway(boat));
            boat = null;
        }

        /// <summary>
        /// Unparents with its world pose kept, waits briefly, and then hands the boat to
        /// WillieBoatLeaving. The object may have been destroyed during the wait.
        /// </summary>
        IEnumerator BoatAway(GameObject leaving)
        {
            leaving.transform.SetParent(null, true);
            yield return new WaitForSeconds(0.15f);
            if (leaving == null) yield break;
            leaving.AddComponent<WillieBoatLeaving>();
            if (sounds != null)
            {
                Subtitles.Caption("willie-ting", OneShotAudio.Play(sounds.Get(WillieSounds.Kit.Sound.Ting), leaving.transform.position + Vector3.up * 6f,
                    0.9f, 1f, 120f, 0f, 1f, SoundKind.Effects), false, -1f);
            }
        }

        /// <summary>
        /// Shows the body only while awake, and keeps a boat only while he is popping aboard or
        /// dashing. The body is lifted to match. For example, halfway through boarding (k = 0.5)
        /// the lift is half the deck height plus 0.4 m. Hopping off runs from 0.5 m down to 0,
        /// peaking at 1.25 m halfway.
        /// </summary>
        void ShowBody()
        {
            if (body == null) return;
            WillieState s = State;
            bool awake = s != WillieState.Asleep;
            if (body.activeSelf != awake) body.SetActive(awake);
            if (!awake) return;

            bool onBoat = s == WillieState.BoatPopping || s == WillieState.Dashing;
            if (!onBoat && boat != null)
            {
                Destroy(boat);
                boat = null;
            }
            if (onBoat && boat == null)
            {
                boat = MakeBoat();
                boat.transform.SetParent(transform, false);
            }

            float t = TimeInShownState();
            float lift = 0f;
            if (s == WillieState.BoatPopping)
            {
                float k = Mathf.InverseLerp(WillieClips.BoardLeaveSeconds, WillieClips.BoardLandSeconds, t);
                lift = DeckLift * Mathf.SmoothStep(0f, 1f, k) + Mathf.Sin(Mathf.PI * k) * 0.4f;
            }
            else if (s == WillieState.Dashing)
            {
                lift = DeckLift;
            }
            else if (s == WillieState.HoppingOff)
            {
                float k = Mathf.InverseLerp(WillieClips.HopLeaveSeconds, WillieClips.HopLandSeconds, t);
                lift = 0.5f * (1f - k) + Mathf.Sin(Mathf.PI * k) * 1f;
            }
            body.transform.localPosition = new Vector3(0f, lift, 0f);

            WillieGag gag = Gag;
            // A new gag value records the starting height and, for a squeeze, starts its animation
            // once.
            if (gag != lastGagShown)
            {
                lastGagShown = gag;
                gagStartY = transform.position.y;
                if (gag == WillieGag.Squeeze) Trigger(WillieClips.Squeeze);
            }
            if (standInBody != null)
            {
                float width = gag == WillieGag.Squeeze ? 0.22f : 1f;
                body.transform.localScale = Vector3.Lerp(body.transform.localScale,
                    new Vector3(width, 1f / Mathf.Sqrt(width), 1f), 1f - Mathf.Exp(-14f * Time.deltaTime));
            }

            // Without an animator there are no speed, steering or random whistle moves; the
            // whistle move repeats every 6 to 12 s.
            if (animator == null) return;
            Set(WillieClips.Speed, onBoat ? 0f : ShownSpeed);
            SetBool(WillieClips.Steering, onBoat);
            if (Whistling(s) && Time.time >= nextWhistleMove)
            {
                nextWhistleMove = Time.time + Random.Range(6f, 12f);
                Trigger(WillieClips.Whistle);
            }
        }

        /// <summary>
        /// The shown state's start time updates only when this is called, which happens from
        /// ShowBody. The server and single player use the brain's own clock; clients count from
        /// when they saw the change.
        /// </summary>
        float TimeInShownState()
        {
            WillieState s = State;
            if (s != lastShown)
            {
                lastShown = s;
                shownSince = Time.time;
            }
            if (brain == null || following) return Time.time - shownSince;
            return brain.TimeInState;
        }

        /// <summary>
        /// Delays the look-down so its looking part lines up with the end of the run. For example,
        /// airRun 1.5 s minus a 0.3 s look time fires at 1.2 s.
        /// </summary>
        void StartAirRun()
        {
            Trigger(WillieClips.LookDown, Mathf.Max(0f, airRun - WillieClips.LookDownLookSeconds));
        }

        void StartSqueeze()
        {
            if (sounds != null)
                OneShotAudio.Play(sounds.Get(WillieSounds.Kit.Sound.Boing), transform.position + Vector3.up,
                    0.8f, 1f, 30f, 0f, 1f, SoundKind.Effects);
        }

        /// <summary>
        /// The states in which he whistles; they drive the whistle loop and the random whistle
        /// animation.
        /// </summary>
        static bool Whistling(WillieState s)
        {
            return s == WillieState.Wandering || s == WillieState.Stalking || s == WillieState.Gag;
        }

        // -- animator -------------------------------------------------------------

        void Trigger(string name, float delay = 0f)
        {
            if (animator == null) return;
            int id = Animator.StringToHash(name);
            if (!parameters.Contains(id)) return;
            if (delay <= 0f)
            {
                animator.SetTrigger(id);
                return;
            }
            StartCoroutine(Later(id, delay));
        }

        /// <summary>
        /// The animator may be gone by the time the wait ends.
        /// </summary>
        IEnumerator Later(int id, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (animator != null) animator.SetTrigger(id);
        }

        /// <summary>
        /// parameters is empty when there is no animator, so this skips before touching it.
        /// </summary>
        void Set(string name, float v)
        {
            int id = Animator.StringToHash(name);
            if (parameters.Contains(id)) animator.SetFloat(id, v);
        }

        /// <summary>
        /// Writes only when the value changes.
        /// </summary>
        void SetBool(string name, bool v)
        {
            int id = Animator.StringToHash(name);
            if (parameters.Contains(id) && animator.GetBool(id) != v) animator.SetBool(id, v);
        }

        // -- sounds ---------------------------------------------------------------

        void MakeLoops()
        {
            whistleSource = Loop("Willie's whistling", tuning.whistleHeardDistance);
            whistleSource.rolloffMode = AudioRolloffMode.Custom;
            whistleSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, WhistleFalloff(tuning.whistleFullDistance, tuning.whistleHeardDistance));
            whistleMuffle = whistleSource.gameObject.AddComponent<AudioLowPassFilter>();
            whistleMuffle.cutoffFrequency = 22000f;
            chugSource = Loop("Willie's steamboat", 160f);
            projectorSource = Loop("Willie's projector", 14f);
        }

        /// <summary>
        /// Fully 3D with linear rolloff from 1.5 m to reach and no doppler. It starts at zero
        /// volume and not playing; Fade starts and pauses it.
        /// </summary>
        AudioSource Loop(string name, float reach)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 1.3f;
            AudioSource source = go.AddComponent<AudioSource>();
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.5f;
            source.maxDistance = reach;
            source.dopplerLevel = 0f;
            source.volume = 0f;
            return source;
        }

        /// <summary>The whistle's rolloff curve over the source's normalised distance.</summary>
        public static AnimationCurve WhistleFalloff(float full, float reach)
        {
            var keys = new Keyframe[16];
            for (int i = 0; i < keys.Length; i++)
            {
                float x = (float)i / (keys.Length - 1);
                keys[i] = new Keyframe(x, WhistleLoudness(x * reach, full, reach));
            }
            var curve = new AnimationCurve(keys);
            for (int i = 0; i < keys.Length; i++) curve.SmoothTangents(i, 0f);
            return curve;
        }

        /// <summary>How loud his whistling is at a distance: full up close, gone at the reach.</summary>
        public static float WhistleLoudness(float distance, float full, float reach)
        {
            if (distance <= full) return 1f;
            if (distance >= reach) return 0f;
            float x = distance / reach;
            return Mathf.Pow(full / distance, 0.55f) * (1f - x * x * x * x);
        }

        /// <summary>
        /// Returns at once on a dedicated server, where no loops exist. Clips are fetched the first
        /// time they are needed. The whistle fades at 3 per second, the chug at 6 and the projector
        /// hum at 2.
        /// </summary>
        void Sounds()
        {
            if (whistleSource == null) return;
            WillieState s = State;
            bool awake = s != WillieState.Asleep;
            bool whistling = Whistling(s);

            if (whistleSource.clip == null) whistleSource.clip = sounds.Get(WillieSounds.Kit.Sound.Whistling);
            Fade(whistleSource, whistling ? 1f : 0f, 3f);
            Camera cam = Camera.main;
            float distance = cam != null ? Vector3.Distance(cam.transform.position, transform.position) : 0f;
            // The cutoff drops from 22000 Hz to 2200 Hz as the camera moves away, reaching the
            // floor at about 71% of the heard distance, since Lerp clamps the 1.4-scaled fraction.
            whistleMuffle.cutoffFrequency = Mathf.Lerp(22000f, 2200f, Mathf.Clamp01(distance / tuning.whistleHeardDistance) * 1.4f);
            // A caption every 6 s while he whistles and the loop plays, weighted by how loud he is
            // at the camera.
            if (whistling && Time.time >= nextWhistleCaption && whistleSource.isPlaying)
            {
                nextWhistleCaption = Time.time + 6f;
                Subtitles.Caption("willie-whistle", transform.position,
                    WhistleLoudness(distance, tuning.whistleFullDistance, tuning.whistleHeardDistance) * 4f,
                    tuning.whistleHeardDistance, 1.5f);
            }

            bool onBoat = s == WillieState.BoatPopping || s == WillieState.Dashing;
            if (chugSource.clip == null) chugSource.clip = sounds.Get(WillieSounds.Kit.Sound.Chug);
            Fade(chugSource, onBoat ? 0.9f : 0f, 6f);
            if (onBoat && Time.time >= nextToot)
            {
                nextToot = Time.time + Random.Range(3f, 5f);
                OneShotAudio.Play(sounds.Get(WillieSounds.Kit.Sound.Toot), transform.position + Vector3.up * 2f,
                    0.9f, Random.Range(0.97f, 1.03f), 220f, 0f, 1f, SoundKind.Effects);
            }

            if (projectorSource.clip == null) projectorSource.clip = sounds.Get(WillieSounds.Kit.Sound.Projector);
            Fade(projectorSource, awake ? 0.25f : 0f, 2f);
        }

        /// <summary>
        /// Moves volume toward the target at perSecond units per second. It resumes a paused clip
        /// where it left off and starts a fresh one otherwise. Below 0.001 it pauses instead of
        /// stopping, so the loop keeps its place.
        /// </summary>
        static void Fade(AudioSource source, float to, float perSecond)
        {
            if (source.clip == null) return;
            source.volume = Mathf.MoveTowards(source.volume, to, perSecond * Time.deltaTime);
            if (source.volume > 0.001f && !source.isPlaying)
            {
                if (source.time > 0f) source.UnPause();
                else source.Play();
                return;
            }
            if (source.volume <= 0.001f && source.isPlaying) source.Pause();
        }

        void Laugh()
        {
            Trigger(WillieClips.Laugh);
            if (sounds == null) return;
            // Random.Range with int arguments excludes the upper bound, so this picks one of the
            // sounds numbered 1 to 3.
            AudioClip clip = sounds.Get((WillieSounds.Kit.Sound)(1 + Random.Range(0, 3)));
            Vector3 at = transform.position + Vector3.up * 1.4f;
            Camera cam = Camera.main;
            // Now and then the laugh comes from the wrong side of the listener.
            if (cam != null && Random.value < tuning.laughWrongShare)
            {
                Vector3 ear = cam.transform.position;
                Vector3 away = at - ear;
                away.y = 0f;
                // Mirrors his horizontal offset through the listener. For example, if he is 10 m
                // east of the camera, the laugh sounds 10 m west, 0.2 m above ear height.
                at = ear - away + Vector3.up * 0.2f;
            }
            OneShotAudio.Play(clip, at, 1f, Random.Range(0.97f, 1.04f), tuning.laughHeardDistance, 0f, 1f, SoundKind.Effects);
        }
    }
}
