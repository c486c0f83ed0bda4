/*
 * Drives the river creature on the "Mansion" farm scene: it creates one instance when that scene
 * loads, gathers the players it can threaten, and feeds them to a SkunkRiverBrain each frame.
 * After each tick it reads the brain's one-frame event flags (surfaced, climbed, bit, struck,
 * flinched, dove) and turns them into teleports, damage, sanity loss, animation triggers and
 * croaks. Move then places the body for the new state, walking with a NavMeshAgent on land and
 * interpolating by hand in the water. Online, only the server thinks; it publishes a RiverNet
 * snapshot with rising byte counters, and clients smooth toward that snapshot and replay events
 * when a counter changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Husk.Audio;
using Husk.Core;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using Husk.World;

namespace Husk.Creatures
{
    [RequireComponent(typeof(NavMeshAgent))]
    public class SkunkRiverCreature : MonoBehaviour
    {
        public static SkunkRiverCreature Instance { get; private set; }
        public static bool SentAway;
        private static bool hooked;

        /// <summary>
        /// SubsystemRegistration runs before any scene loads, so each play session starts with the
        /// statics cleared even when Unity keeps the domain between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Returning croaks to null makes the next Awake or PlayCroak build the sound set
            // again.
            Instance = null;
            hooked = false;
            SentAway = false;
            TestPlayers.Clear();
            croaks = null;
        }

        SkunkRiverTuning tuning;
        SkunkRiverBrain brain;
        NavMeshAgent agent;

        GameObject body;                 // the imported model, or, if the asset didn't import, the stand-in
        Animator animator;               // the model's own animations: swimming, climbing out, striking, flinching
        Renderer[] renderers;

        static readonly int SpeedId = Animator.StringToHash("Speed");
        static readonly int PoseId = Animator.StringToHash("Pose");
        static readonly int HuntId = Animator.StringToHash("Hunt");
        static readonly int StrikeId = Animator.StringToHash("Strike");
        static readonly int FlinchId = Animator.StringToHash("Flinch");

        public SkunkRiverBrain Brain { get { return brain; } }
        public SkunkRiverTuning Tuning { get { return tuning; } }

        /// <summary>The brain's state, or on a client the one followed from the server.</summary>
        public RiverState State
        {
            get { return following ? followedState : brain.State; }
        }

        public int Bites { get; private set; }
        public int CroaksHeard { get; private set; }
        public int TimesOut { get; private set; }

        /// <summary>True while the body is shown.</summary>
        public bool Visible
        {
            get { return body != null && body.activeSelf; }
        }

        /// <summary>The surface of the water.</summary>
        public float WaterY
        {
            get { return groundY + WaterAboveGround; }
        }

        /// <summary>A short line for the map marks.</summary>
        public string MarkLabel
        {
            get { return "RIVER CREATURE (" + State.ToString() + ")"; }
        }

        // ----- the farm --------------------------------------------------------

        const float FarmGround = -0.3f;
        const float WaterAboveGround = 0.03f;

        // How deep the creature sits while out of sight.
        const float HiddenDepth = 1.8f;

        /// <summary>
        /// Every height is measured from groundY, and WaterY moves whenever groundY does. MaybeMake
        /// sets it before Awake runs, and Land updates it on each landing.
        /// </summary>
        float groundY = FarmGround;     // refined by NavMesh.SamplePosition when we take a spot
        readonly List<RiverPlayer> players = new List<RiverPlayer>();

        // A test can put players here, seen alongside the real ones.
        public static readonly List<RiverPlayer> TestPlayers = new List<RiverPlayer>();

        // The dive: from where it went in to where it goes under.
        Vector3 diveFrom, diveTo;

        // The climb out: from the water's edge up onto the bank spot the brain chose.
        float climbTopY;               // the body's y at the start of the climb
        Vector3 climbFrom, climbTo;    // the start and end, so the climb can be walked between them

        // Its own clock for agent.SetDestination.
        float nextPath;
        Vector3 pathGoal;

        // What the client's version of this is doing, for the things the agent is not there to carry.
        byte climbs, strikes, flinches;      // counted by the server; a rise is one to play
        float nextTell;                      // when the others are told again
        bool following;                      // a client, showing the server's creature
        bool knownCounts;                    // the first one known is a count to start from, not a thing to play
        RiverState followedState;
        float followedSpeed;
        bool followedHunting;
        byte seenClimbs, seenStrikes, seenFlinches;

        // ----- being heard ------------------------------------------------------

        static Husk.Audio.CreatureSounds.MadeInTheBackground croaks;
        /// <summary>
        /// The seeds go to MadeInTheBackground unchanged.
        /// </summary>
        static readonly int[] CroakSeeds = new int[] { 101, 118, 135, 152, 169, 186 };
        float nextCroak;

        // ----- its waking -------------------------------------------------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            // The flag stops a second hook from running. Removing the handler before adding it
            // keeps sceneLoaded from ever calling OnSceneLoaded twice.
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

        static void MaybeMake(Scene scene)
        {
            // A scene other than "Mansion", or a creature that already exists, leaves everything
            // as it is.
            if (scene.name != "Mansion") return;           // playable farm only
            if (Instance != null) return;

            TestPlayers.Clear();
            // It starts from the middle spot.
            SkunkRiverPlaces.Spot first = SkunkRiverPlaces.Spots[SkunkRiverPlaces.Spots.Count / 2];

            // The bank point is sampled at FarmGround with a 6 m radius. If no NavMesh is found
            // there, no creature is made for this scene load.
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(new Vector3(first.bank.x, FarmGround, first.bank.y),
                                        out hit, 6f, NavMesh.AllAreas))
                return;

            GameObject who = new GameObject("Skunk River Creature");
            who.SetActive(false);         // Awake runs only once the agent and groundY below are set
            SceneManager.MoveGameObjectToScene(who, scene);
            // hit.y + WaterAboveGround - HiddenDepth equals WaterY - HiddenDepth once groundY is
            // set to hit.y, so the creature starts hidden under the water.
            who.transform.position = new Vector3(first.water.x, hit.position.y + WaterAboveGround - HiddenDepth,
                                                 first.water.y);
            NavMeshAgent agentComponent = who.AddComponent<NavMeshAgent>();
            // The agent is added disabled. An enabled agent placed off the NavMesh under water
            // would fail to attach.
            agentComponent.enabled = false;
            SkunkRiverCreature creature = who.AddComponent<SkunkRiverCreature>();
            creature.groundY = hit.position.y;
            who.SetActive(true);
        }

        // ----- the model --------------------------------------------------------

        void Awake()
        {
            Instance = this;
            // Awake always builds a new tuning and brain, so any state from a previous creature is
            // discarded.
            tuning = SkunkRiverTuning.Load();
            brain = new SkunkRiverBrain(tuning);

            agent = GetComponent<NavMeshAgent>();
            agent.radius = 0.4f;
            agent.height = 1.7f;
            // Turned up so it can change its mind as fast as a player changes direction.
            agent.acceleration = 20f;
            agent.angularSpeed = 420f;
            agent.stoppingDistance = 0.6f;
            agent.autoBraking = true;
            agent.enabled = false;               // off until it lands on the bank

            // A dedicated server shows nothing and plays nothing.
            if (!CoopLaunch.IsDedicatedServer)
            {
                // On a dedicated server body and animator stay null. ShowPose then returns at
                // once, and every animator call below is guarded.
                MakeBody();
                if (croaks == null) croaks = new CreatureSounds.MadeInTheBackground("River croak", CroakSeeds, CreatureSounds.CroakSamples);
            }
            CreatureSteps steps = gameObject.AddComponent<CreatureSteps>();
            steps.creature = "SkunkRiver";
            // Footsteps are heard only in states where it is on the bank or climbing onto it.
            steps.CanStep = () => State != RiverState.Submerged && State != RiverState.Surfacing && State != RiverState.Diving;
            steps.strideAtWalk = 1f;
            steps.stridePerSpeed = 0.12f;
            steps.volume = 0.65f;
            steps.maxDistance = 18f;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        static bool Online
        {
            // Online here means a networked game whose CoopRun is spawned. Bite and Fright check
            // this to decide whether to go through the server.
            get { return GameManager.Online && CoopRun.Instance != null && CoopRun.Instance.IsSpawned; }
        }

        static bool IAmTheServer
        {
            get { return CoopNetwork.Instance != null && CoopNetwork.Instance.IsServer; }
        }

        void Update()
        {
            using (FrameSpikeLog.Timed("SkunkRiverCreature.Update")) UpdateTimed();
        }

        public float LongestUpdateMs { get; set; }

        void UpdateTimed()
        {
            if (croaks != null) croaks.Step();

            // Three paths: online but CoopRun not spawned does nothing; an online client only
            // follows the snapshot and croaks; the server or a single player gathers players and
            // then thinks.
            if (GameManager.Online)
            {
                if (!Online) return;

                if (!IAmTheServer)
                {
                    FollowServer();
                    Croak();
                    return;
                }
                if (GameManager.WaitingForEveryone) return;
                PlayersOnline();
            }
            else
            {
                // Singly, it holds still while the game is not being played.
                if (!GameManager.IsPlaying)
                {
                    // Single play while paused only stops the agent. The brain is not ticked, so
                    // its timers do not advance.
                    if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
                    return;
                }
                PlayerAlone();
            }

            Think();
            ShowPose();
            Croak();

            // The others are told at most twenty times a second, and at once when its state changes.
            if (GameManager.Online) TellTheOthers();
        }

        void PlayerAlone()
        {
            // The list is rebuilt every frame; the brain sees only the players who qualify this
            // frame.
            players.Clear();

            PlayerController me = LocalPlayer.Controller;
            // SafeSeat uses id 0 here because a single player always has id 0. That id is also
            // what Bite and Fright check.
            if (me != null && !HouseZone.IsNear(me.transform.position) && !SafeSeat.IsSafe(0ul))
            {
                // The aim comes from the child camera if there is one, otherwise from the player's
                // root transform.
                Transform head = me.GetComponentInChildren<Camera>() != null
                    ? me.GetComponentInChildren<Camera>().transform : me.transform;
                LighterController lighter = me.GetComponentInChildren<LighterController>();
                bool burning = lighter != null && lighter.IsBurning;
                bool spraying = lighter != null && lighter.IsSpraying;

                players.Add(new RiverPlayer
                {
                    id = 0ul,
                    feet = me.transform.position,
                    up = true,
                    burning = FireOnMe(head.position, head.forward, burning, spraying),
                    shaded = Hunt.IsOn && !MoonCover.InMoonlight(me.transform.position, 6f)
                });
            }

            // Test players, if a test put any there.
            players.AddRange(TestPlayers);
        }

        void PlayersOnline()
        {
            players.Clear();

            foreach (NetPlayer player in NetPlayer.All)
            {
                // Players are skipped if not spawned, not Up, near the house, aboard the plane, or
                // on a safe seat.
                if (!player.IsSpawned || player.State != RunPlayerState.Up) continue;
                if (HouseZone.IsNear(player.transform.position)) continue;
                if (GameManager.Instance != null && GameManager.Instance.Plane.IsAboard(player.OwnerClientId)) continue;
                if (SafeSeat.IsSafe(player.OwnerClientId)) continue;

                Transform head = player.Head != null ? player.Head : player.transform;
                players.Add(new RiverPlayer
                {
                    id = player.OwnerClientId,
                    feet = player.transform.position,
                    up = true,
                    burning = FireOnMe(head.position, head.forward, player.FlameBurning, player.FlameSpraying),
                    shaded = Hunt.IsOn && !MoonCover.InMoonlight(player.transform.position, 6f)
                });
            }

            // Test players are added even when no real player qualifies.
            players.AddRange(TestPlayers);
        }

        // ----- the test --------------------------------------------------------

        // A flame or a spray held so it meets this body, within reach (tuning.burnReach /
        // sprayReach) and within tuning.fireAngle of where it is aimed.
        public bool FireOnMe(Vector3 from, Vector3 look, bool burning, bool spraying)
        {
            // Worked example: if sprayReach is 3, a spray counts within 3.5 m of the chest point
            // and within fireAngle degrees of the look direction. Neither burning nor spraying
            // returns false at once.
            if (!burning && !spraying) return false;

            // The body's chest.
            Vector3 heldAt = transform.position + Vector3.up * 0.9f;

            Vector3 to = heldAt - from;
            float reach = (spraying ? tuning.sprayReach : tuning.burnReach) + 0.5f;
            if (to.magnitude > reach) return false;

            return Vector3.Angle(look, to) <= tuning.fireAngle;
        }

        void Think()
        {
            // Sent away: back under the water beside where it is, with nobody to see.
            if (SentAway)
            {
                // The brain is reset only once; after that it stays Submerged. Each later frame
                // only keeps the agent off and empties the player list.
                if (brain.State != RiverState.Submerged)
                {
                    brain.Reset();
                    Vector2 back = SkunkRiverPlaces.WaterBeside(transform.position);
                    transform.position = new Vector3(back.x, WaterY - HiddenDepth, back.y);
                }
                if (agent.enabled) agent.enabled = false;
                players.Clear();
            }

            bool hunting = Hunt.IsOn;
            // Standing where it was asked to go.
            bool arrived = agent.enabled && agent.isOnNavMesh && !agent.pathPending
                           && agent.remainingDistance <= agent.stoppingDistance + 0.5f;

            RiverState before = brain.State;
            // The event flags read below are valid only right after this Tick, so they must be
            // handled before the next one.
            brain.Tick(Time.deltaTime, transform.position, players, hunting, arrived);

            // When sent away, the frame's events are dropped and Move is skipped, so the position
            // set above stays.
            if (SentAway) return;

            if (brain.Surfaced) OnSurfaced();
            if (brain.ScareOf != SkunkRiverBrain.Nobody) Fright(brain.ScareOf);
            if (brain.ClimbStarted) OnClimb();
            if (brain.Bit != SkunkRiverBrain.Nobody) Bite(brain.Bit, brain.BitDamage);
            if (brain.StrikeStarted)
            {
                ++strikes;
                if (animator != null) animator.SetTrigger(StrikeId);
            }
            if (brain.Flinched)
            {
                ++flinches;
                if (animator != null) animator.SetTrigger(FlinchId);
                PlayCroak(true);
            }
            if (brain.Dove) OnDive();
            // Landing is done when the state leaves ClimbingOut, whatever state it moves to. That
            // is when the agent is put onto the NavMesh at the bank.
            if (before == RiverState.ClimbingOut && brain.State != RiverState.ClimbingOut)
                Land(hunting);
            if (brain.State != before) FrameSpikeLog.Mark("the Skunk River Creature: " + brain.State.ToString());

            // Move runs last, so it places the body for the state the brain has just chosen.
            Move();
        }

        void Move()
        {
            switch (brain.State)
            {
                case RiverState.Submerged:
                {
                    // Under water it moves with no agent, on the flat plane at hidden depth,
                    // straight toward the brain's goal at brain.Speed.
                    if (agent.enabled) agent.enabled = false;
                    Vector3 p = transform.position;
                    p.y = WaterY - HiddenDepth;
                    if (brain.Speed > 0f)
                        p = Vector3.MoveTowards(p, new Vector3(brain.Goal.x, p.y, brain.Goal.y), brain.Speed * Time.deltaTime);
                    transform.position = p;
                    break;
                }

                case RiverState.Surfacing:
                {
                    // The rise uses 60% of surfaceSeconds, with at least 0.2 s. With
                    // surfaceSeconds 2 it reaches swimming depth after 1.2 s and holds there for
                    // the rest of the state.
                    float t = Mathf.Clamp01(brain.TimeInState / Mathf.Max(0.2f, tuning.surfaceSeconds * 0.6f));
                    Vector3 p = transform.position;
                    p.y = Mathf.Lerp(WaterY - HiddenDepth, WaterY - SkunkRiverClips.SwimWater, Mathf.SmoothStep(0f, 1f, t));
                    transform.position = p;
                    FaceBank();
                    break;
                }

                case RiverState.ClimbingOut:
                {
                    // The climb takes 2.1 s, from the water's edge up to the ground.
                    float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(brain.TimeInState / SkunkRiverClips.ClimbSeconds));
                    Vector3 p = Vector3.Lerp(climbFrom, climbTo, t);
                    // Across and up are both driven by the same t. The y set on climbTo is
                    // overwritten here and goes from climbTopY to groundY.
                    p.y = Mathf.Lerp(climbTopY, groundY, t);
                    transform.position = p;
                    break;
                }

                case RiverState.Chasing:
                case RiverState.Returning:
                    Walk(new Vector3(brain.Goal.x, groundY, brain.Goal.y), brain.Speed);
                    break;

                case RiverState.Striking:
                case RiverState.Flinching:
                    // It stays in place but still turns toward the goal, up to 360 degrees a
                    // second.
                    if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
                    FaceFlat(new Vector3(brain.Goal.x, 0f, brain.Goal.y), 360f);
                    break;

                case RiverState.Diving:
                {
                    if (agent.enabled) agent.enabled = false;
                    float t = Mathf.Clamp01(brain.TimeInState / tuning.diveSeconds);
                    transform.position = Vector3.Lerp(diveFrom, diveTo, Mathf.SmoothStep(0f, 1f, t));
                    // Looks past diveTo along the dive line. If the two points match on the flat,
                    // FaceFlat leaves the rotation as it is.
                    FaceFlat(diveTo + (diveTo - diveFrom), 360f);
                    break;
                }
            }
        }

        void OnSurfaced()
        {
            // Surfacing always starts from the chosen spot at hidden depth, wherever it was
            // before. It then faces along x, to the side given by the spot's sign.
            SkunkRiverPlaces.Spot spot = SkunkRiverPlaces.Spots[brain.Spot];
            transform.position = new Vector3(spot.water.x, WaterY - HiddenDepth, spot.water.y);
            transform.rotation = Quaternion.LookRotation(new Vector3(spot.side, 0f, 0f));
            ++TimesOut;
            PlayCroak(true);
        }

        void OnClimb()
        {
            SkunkRiverPlaces.Spot spot = SkunkRiverPlaces.Spots[brain.Spot];
            transform.rotation = Quaternion.LookRotation(new Vector3(spot.side, 0f, 0f));

            // A little ahead, at the water's edge, where the climb starts.
            Vector3 p = transform.position + transform.forward * SkunkRiverClips.ClimbForward;
            p.y = WaterY - SkunkRiverClips.SwimWater + SkunkRiverClips.ClimbUp;
            climbTopY = p.y;
            transform.position = p;
            climbFrom = p;
            climbTo = new Vector3(spot.bank.x, p.y, spot.bank.y);
            ++climbs;
            PlayCroak(true);
        }

        void Land(bool hunting)
        {
            NavMeshHit hit;
            // The guess uses the current groundY and the brain's bank spot when there is one,
            // otherwise the creature's own position.
            Vector3 guess = brain.Spot >= 0
                ? new Vector3(SkunkRiverPlaces.Spots[brain.Spot].bank.x, groundY,
                              SkunkRiverPlaces.Spots[brain.Spot].bank.y)
                : transform.position;
            // If no NavMesh is found within 3.5 m, the brain is told the landing failed and the
            // body drops back to hidden depth.
            if (!NavMesh.SamplePosition(guess, out hit, 3.5f, NavMesh.AllAreas))
            {
                brain.CouldNotLand(hunting);
                transform.position = new Vector3(transform.position.x, WaterY - HiddenDepth, transform.position.z);
                return;
            }

            // groundY takes the sampled height, so WaterY and every depth after this follow this
            // bank.
            groundY = hit.position.y;
            transform.position = hit.position;
            // The agent must be enabled before Warp, because Warp acts only on an enabled agent.
            agent.enabled = true;
            agent.Warp(hit.position);
        }

        void OnDive()
        {
            if (agent.enabled) agent.enabled = false;
            diveFrom = transform.position;
            diveTo = new Vector3(brain.Goal.x, WaterY - 1.08f, brain.Goal.y);
            // A goal more than 6 m away on the flat is dropped, and the dive goes straight down
            // HiddenDepth from where it is.
            if (Vector3.Distance(new Vector3(diveFrom.x, 0f, diveFrom.z),
                                 new Vector3(diveTo.x, 0f, diveTo.z)) > 6f)
                diveTo = new Vector3(diveFrom.x, diveFrom.y - HiddenDepth, diveFrom.z);
        }

        void Walk(Vector3 where, float speed)
        {
            // The agent is turned on here when needed, using a NavMesh point within 3.5 m. If
            // there is none, this frame's walk does nothing.
            if (!agent.enabled)
            {
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(transform.position, out hit, 3.5f, NavMesh.AllAreas)) return;
                agent.enabled = true;
                agent.Warp(hit.position);
            }
            if (!agent.isOnNavMesh) return;

            // Speed is kept at 0.1 or more for the agent, and a requested speed of 0.01 or less
            // stops it instead.
            agent.speed = Mathf.Max(0.1f, speed);
            agent.isStopped = speed <= 0.01f;

            // Off the Hunt it stays on its own side.
            if (!Hunt.IsOn) where.x = Mathf.Max(where.x, 123f);

            // SetDestination at most every 0.4 s, or sooner when the goal moved more than a metre:
            // each call re-runs the path query.
            if (Time.time >= nextPath || (where - pathGoal).sqrMagnitude > 1f)
            {
                nextPath = Time.time + 0.4f;
                pathGoal = where;
                NavMeshHit hit;
                // The goal is snapped to the NavMesh within 4 m; if none is found, the agent keeps
                // its previous destination.
                if (NavMesh.SamplePosition(where, out hit, 4f, NavMesh.AllAreas))
                    agent.SetDestination(hit.position);
            }
        }

        void FaceBank()
        {
            // With no spot chosen, the rotation is left as it is.
            if (brain.Spot < 0) return;
            // Away from the water.
            float side = SkunkRiverPlaces.Spots[brain.Spot].side;
            Quaternion about = Quaternion.LookRotation(new Vector3(side, 0f, 0f));
            transform.rotation = Quaternion.RotateTowards(transform.rotation, about, 240f * Time.deltaTime);
        }

        void FaceFlat(Vector3 at, float degreesPerSecond)
        {
            Vector3 flat = at - transform.position;
            flat.y = 0f;
            // Differences under 0.1 m on the flat are skipped, so LookRotation never gets a
            // near-zero vector.
            if (flat.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(flat), degreesPerSecond * Time.deltaTime);
        }

        // ----- what it does to players -----------------------------------------

        void Bite(ulong who, float damage)
        {
            if (Online)
            {
                // Online, the damage goes through CoopRun on the server, for any player id.
                CoopRun.Instance.ServerDamage(who, damage, DeathCause.River);
                ++Bites;
                return;
            }

            PlayerController me = LocalPlayer.Controller;
            // Offline, only id 0 is damaged. A bite on a test player still adds to Bites.
            if (who == 0ul && me != null)
            {
                PlayerHealth health = me.GetComponent<PlayerHealth>();
                if (health != null) health.Damage(damage, DeathCause.River);
            }
            ++Bites;
        }

        void Fright(ulong who)
        {
            if (SafeSeat.IsSafe(who)) return;
            float loss = tuning.surfaceSanityLoss;
            // A safe seat or a surfaceSanityLoss of zero or less skips the fright.
            if (loss <= 0f) return;

            if (Online)
            {
                CoopRun.Instance.ServerDogSanity(who, loss);
                return;
            }

            PlayerController me = LocalPlayer.Controller;
            PlayerSanity sanity = who == 0ul && me != null ? me.GetComponent<PlayerSanity>() : null;
            if (sanity != null) sanity.Lose(loss);
        }

        // ----- its ticking, and the others ------------------------------------

        void TellTheOthers()
        {
            // It sends if the 0.05 s gap has passed or if the shared state differs from the
            // brain's state. That means a change is never held back.
            if (Time.unscaledTime < nextTell && CoopRun.Instance.River.Value.state == (byte)brain.State) return;
            nextTell = Time.unscaledTime + 0.05f;

            CoopRun.Instance.ServerSetRiver(new RiverNet
            {
                active = true,
                position = transform.position,
                yaw = transform.eulerAngles.y,
                state = (byte)brain.State,
                speed = ShownSpeed,
                hunting = Hunt.IsOn && brain.State == RiverState.Chasing,
                climbs = climbs,
                strikes = strikes,
                flinches = flinches
            });
        }

        void FollowServer()
        {
            // While the snapshot is inactive, the client's creature stays where it is and the rest
            // of this method is skipped.
            RiverNet it = CoopRun.Instance.River.Value;
            if (!it.active) return;

            // The first time, the agent is switched off and the creature jumps to the snapshot.
            // From then on the client only copies the snapshot.
            if (!following)
            {
                following = true;
                agent.enabled = false;
                transform.position = it.position;
            }

            // A new climb, or a gap over 3 m, jumps straight to the position rather than sliding
            // there. A climb moves the body too far to blend.
            bool cut = knownCounts && it.climbs != seenClimbs;
            if (cut || (it.position - transform.position).sqrMagnitude > 3f * 3f)
                transform.position = it.position;

            const float Damping = 12f;
            // The blend is frame-rate independent. At 60 fps k = 1 - e^-0.2, about 0.18 of the
            // remaining gap each frame.
            float k = 1f - Mathf.Exp(-Damping * Time.deltaTime);
            transform.position = Vector3.Lerp(transform.position, it.position, k);
            transform.rotation = Quaternion.Slerp(transform.rotation,
                                                  Quaternion.Euler(0f, it.yaw, 0f), k);

            RiverState was = followedState;
            followedState = (RiverState)it.state;
            followedSpeed = it.speed;
            followedHunting = it.hunting;

            // Played from the counts, so a strike or flinch that has already passed still shows -
            // and the first one is a count to start from, not a thing that just happened.
            if (animator != null && knownCounts)
            {
                if (it.strikes != seenStrikes) animator.SetTrigger(StrikeId);
                if (it.flinches != seenFlinches) animator.SetTrigger(FlinchId);
                if (it.flinches != seenFlinches) PlayCroak(true);
            }
            // Surfacing croaks are detected from the state change, since the snapshot has no
            // counter for them.
            if (knownCounts && was == RiverState.Submerged && followedState == RiverState.Surfacing) PlayCroak(true);
            if (cut) PlayCroak(true);

            // The counters are stored after they have been compared, so each change plays once.
            knownCounts = true;
            seenClimbs = it.climbs;
            seenStrikes = it.strikes;
            seenFlinches = it.flinches;
            ShowPose();
        }

        float ShownSpeed
        {
            get
            {
                if (following) return followedSpeed;
                // In the water there is no agent velocity, so any movement shows as speed 2 and
                // standing still as 0.
                if (brain.State == RiverState.Submerged || brain.State == RiverState.Surfacing) return brain.Speed > 0f ? 2f : 0f;
                if (!agent.enabled || !agent.isOnNavMesh || agent.isStopped) return 0f;
                Vector3 v = agent.velocity; v.y = 0f;
                return v.magnitude;
            }
        }

        // ----- how it is shown -------------------------------------------------------

        void MakeBody()
        {
            GameObject prefab = Resources.Load<GameObject>(SkunkRiverClips.BodyResource);
            if (prefab != null)
            {
                body = Object.Instantiate(prefab, transform);
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = Quaternion.identity;
                animator = body.GetComponentInChildren<Animator>();
                if (animator != null)
                {
                    // Root motion is off, so only this script's transform changes move the
                    // creature; the animations play in place.
                    animator.applyRootMotion = false;
                }
            }
            else
            {
                // Nothing to load: a plain shape that still shows where it is and goes where the brain sends it.
                body = StandIn();
            }

            renderers = body.GetComponentsInChildren<Renderer>(true);
            // GetComponentsInChildren(true) also reaches inactive renderers, so their shadows are
            // turned off too.
            foreach (Renderer r in renderers) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        GameObject StandIn()
        {
            GameObject root = new GameObject("Skunk River Creature (stand-in)");
            root.transform.SetParent(transform, false);

            // One material is shared by both pieces through sharedMaterial.
            Material flat = new Material(Shader.Find("Universal Render Pipeline/Lit"))
            { color = new Color(0.16f, 0.2f, 0.15f) };

            // A crouched shape roughly its own size: body, head.
            foreach ((PrimitiveType type, Vector3 at, Vector3 size) part in new[]
            {
                (PrimitiveType.Capsule, new Vector3(0f, 0.9f, 0f), new Vector3(0.7f, 0.7f, 0.6f)),
                (PrimitiveType.Sphere,  new Vector3(0f, 1.45f, 0.25f), new Vector3(0.55f, 0.32f, 0.6f))
            })
            {
                GameObject piece = GameObject.CreatePrimitive(part.type);
                // The colliders are removed so the shape blocks nothing; Object.Destroy takes
                // effect at the end of the frame.
                Object.Destroy(piece.GetComponent<Collider>());
                piece.transform.SetParent(root.transform, false);
                piece.transform.localPosition = part.at;
                piece.transform.localScale = part.size;
                piece.GetComponent<Renderer>().sharedMaterial = flat;
            }
            return root;
        }

        void ShowPose()
        {
            if (body == null) return;
            RiverState state = State;
            // A dive hides the body only after it passes 0.9 m below the surface. The part of the
            // dive above that stays visible.
            bool below = state == RiverState.Submerged
                         || (state == RiverState.Diving && transform.position.y < WaterY - 0.9f);
            // SetActive is called only when visibility changes.
            if (body.activeSelf == below) body.SetActive(!below);
            if (animator == null || below) return;

            // In the water is pose 1, out of it pose 0.
            bool inTheWater = state == RiverState.Submerged || state == RiverState.Surfacing || state == RiverState.Diving;
            animator.SetInteger(PoseId, inTheWater ? SkunkRiverClips.Swimming : SkunkRiverClips.OnLand);
            animator.SetFloat(SpeedId, ShownSpeed);
            // On a client the hunt flag comes from the server's snapshot, which is the same test
            // the server made.
            animator.SetBool(HuntId, following ? followedHunting : (Hunt.IsOn && state == RiverState.Chasing));
        }

        // ----- being heard ------------------------------------------------------

        void Croak()
        {
            if (CoopLaunch.IsDedicatedServer) return;
            Camera camera = Camera.main;
            // Only one check is made per scheduled time, so a missing camera or a future nextCroak
            // costs almost nothing.
            if (camera == null || Time.time < nextCroak) return;

            float distance = Vector3.Distance(camera.transform.position, transform.position);
            RiverState state = State;
            // A negative gap means no croak for now, and it checks again in 1 s.
            float gap = SkunkRiverCroaks.NextGap(tuning, distance, state != RiverState.Submerged, Random.value);
            if (gap < 0f)
            {
                nextCroak = Time.time + 1f;
                return;
            }

            // Sent away, it keeps quiet under the water.
            if (state == RiverState.Submerged && SentAway) { nextCroak = Time.time + 2f; return; }

            nextCroak = Time.time + gap;
            PlayCroak(false);
        }

        void PlayCroak(bool big)
        {
            if (CoopLaunch.IsDedicatedServer) return;
            if (croaks == null) croaks = new CreatureSounds.MadeInTheBackground("River croak", CroakSeeds, CreatureSounds.CroakSamples);
            AudioClip clip = croaks.Pick(Random.value);
            if (clip == null) return;

            bool submerged = State == RiverState.Submerged;
            // Submerged, the sound is raised by HiddenDepth, which puts it at the water surface
            // above the hidden body.
            Vector3 at = transform.position + Vector3.up * (submerged ? HiddenDepth : 1.2f);
            // A big one (a flinch, a surfacing, a climb out) is pitched lower than the ordinary ones.
            float pitch = big ? Random.Range(0.72f, 0.82f) : Random.Range(0.88f, 1.06f);
            // Volume is 1 for big croaks, 0.75 under water and 0.9 otherwise. The sound can be
            // heard 10 m beyond croakHeardDistance.
            Audio.Subtitles.Caption("croak", Audio.OneShotAudio.Play(clip, at, big ? 1f : submerged ? 0.75f : 0.9f, pitch,
                                  tuning.croakHeardDistance + 10f, submerged ? 900f : 0f, 1f, SoundKind.Effects),
                                  false, -1f);
            // CroaksHeard counts every croak that had a clip, including the big ones.
            ++CroaksHeard;
        }
    }
}
