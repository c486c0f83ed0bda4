using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using Husk.World;
using UnityEngine;
using UnityEngine.AI;

namespace Husk.Figure
{
    /// <summary>
    /// The Figure, alone in the house with the players.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public class FigureDirector : MonoBehaviour, ICatcher
    {
        [SerializeField]
        private FigureTuning tuning;

        [SerializeField]
        private SoundLibrary library;

        [Tooltip("The child object holding the visible body. Without an animated model it is tilted and lowered for the poses.")]
        [SerializeField]
        private Transform body;

        [Tooltip("The animated model's Animator (made by FigureArt). Empty for the block stand-in.")]
        [SerializeField]
        private Animator animator;

        /// <summary>What the animator reads.</summary>
        public const string SpeedParameter = "Speed";
        public const string PoseParameter = "Pose";
        public const string StepRateParameter = "StepRate";
        public const string FlinchParameter = "Flinch";
        public const string StrikeParameter = "Strike";

        /// <summary>The animated model's stride, in metres a second, standing and crawling.</summary>
        public const float AnimatedWalkSpeed = 1f;
        public const float AnimatedCrawlSpeed = 1f;

        private NavMeshAgent agent;
        private Collider solid;
        private PlayerHealth playerHealth;
        private FigureBrain brain;
        private GameManager game;
        private LighterController lighter;
        private Transform player;
        /// <summary>Where the Figure looks for the player. The eyes, not the feet.</summary>
        private Transform eyes;
        private RoomMarker[] rooms;
        private Door[] doors;
        private FigurePhase lastPhase;
        private Vector3 awaySpot;
        private Vector3 approachGoal;
        private float poseBlend;
        private float nextDoorAt;
        private float nextStrikeAt;
        private bool walkingToBackOffSpot;
        private float burnHeld;
        private float reaching;
        private bool holding;
        private bool appearedOnce;

        private static readonly int SpeedId = Animator.StringToHash(SpeedParameter);
        private static readonly int PoseId = Animator.StringToHash(PoseParameter);
        private static readonly int StepRateId = Animator.StringToHash(StepRateParameter);
        private static readonly int FlinchId = Animator.StringToHash(FlinchParameter);
        private static readonly int StrikeId = Animator.StringToHash(StrikeParameter);

        /// <summary>The player it is after, on the host.</summary>
        public NetPlayer Target { get { return target; } }

        /// <summary>Number of times the Figure has struck.</summary>
        public int Strikes { get; private set; }

        /// <summary>True while the Figure is holding the player.</summary>
        public bool Holding { get { return holding; } }

        /// <summary>True on a client, where the Figure only shows what the host sends.</summary>
        public bool Following { get { return following; } }

        /// <summary>Coming out of the cellar wall.</summary>
        public bool Emerging { get { return emerging; } }

        private bool emerging;
        private float emergeDone;
        private Vector3 emergeFrom;
        private Vector3 emergeTo;
        private Vector3[] doorways;
        private AudioClip[] steps;

        /// <summary>What it says, and when. Null until Start.</summary>
        private FigureVoice voice;
        private Transform lastPlayer;
        private Vector3 lastPlayerPosition;
        private float playerSpeed;
        private float runningFor;

        private FigureTargetPicker picker;
        private NetPlayer target;
        private ulong heldClientId;
        private float catchStartedAt;
        private float nextApproachPath;
        private Vector3 reachGoal;
        /// <summary>
        /// The first footfall comes after one metre.
        /// </summary>
        private float strideLeft = 1f;
        /// <summary>
        /// Set far in the past so the recoil is not active at the start.
        /// </summary>
        private float recoilUntil = -999f;

        public FigurePhase Phase
        {
            get { return brain == null ? FigurePhase.Dormant : brain.Phase; }
        }

        /// <summary>How upright it is.</summary>
        public FigurePose Pose { get; private set; }

        /// <summary>True while it has just been pushed back by the flame.</summary>
        public bool Flinching { get; private set; }

        /// <summary>True while it is backing away to a spot it has found behind it.</summary>
        public bool BackingAway { get; private set; }

        /// <summary>Where it moves to when it is not after the player.</summary>
        public Vector3 AwaySpot { get { return awaySpot; } }

        /// <summary>True while the body is shown in the house.</summary>
        public bool IsInTheHouse
        {
            get { return body != null && body.gameObject.activeSelf; }
        }

        /// <summary>How many times the mimic has called it, on the host.</summary>
        public int Summons { get; private set; }

        /// <summary>
        /// The mimic calling it on the host. False if this is not the host, or the figure is
        /// dormant, burned, or already holding somebody.
        /// </summary>
        public bool ServerSummon(ulong towards)
        {
            if (!serving || brain == null || picker == null) return false;
            if (brain.Phase == FigurePhase.Dormant || brain.Phase == FigurePhase.Burned || holding) return false;
            picker.Prefer(towards);
            brain.Summon();
            Summons++;
            FrameSpikeLog.Mark("the figure: called by the mimic to " + towards);
            return true;
        }

        /// <summary>Metres from the player, for the music.</summary>
        public float DistanceToPlayer
        {
            get
            {
                // 999 while hidden, which the brain and the music read as far away.
                if (!IsInTheHouse || player == null) return 999f;
                return Vector3.Distance(transform.position, player.position);
            }
        }

        public FigureTuning Tuning { get { return tuning; } }
        public Animator Animator { get { return animator; } }
        public FigureBrain Brain { get { return brain; } }

        private void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            // Hidden, non-solid and off the NavMesh until it appears.
            agent.enabled = false;
            solid = GetComponent<Collider>();
            if (solid != null) solid.enabled = false;
            if (body != null) body.gameObject.SetActive(false);
        }

        private void Start()
        {
            game = GameManager.Instance;
            var network = CoopNetwork.Instance;
            serving = network != null && network.IsServer;
            following = network != null && !network.IsServer;
            if (serving)
            {
                // Only the host picks targets.
                picker = new FigureTargetPicker(tuning.targetHoldSeconds);
            }
            else
            {
                TakeLocalPlayer();
            }
            rooms = FindObjectsByType<RoomMarker>(FindObjectsSortMode.None);
            doors = FindObjectsByType<Door>(FindObjectsSortMode.None);
            doorways = new Vector3[doors.Length];
            for (int i = 0; i < doors.Length; i++)
            {
                // The doorway point is 0.75 m in front of the door along its forward axis. doors
                // and doorways share indices.
                doorways[i] = doors[i].transform.position + doors[i].transform.forward * 0.75f;
            }
            brain = new FigureBrain(tuning, GameInfo.TotalItems, new System.Random());
            voice = new FigureVoice(tuning.voice, new System.Random());

            CellarCracks.Build();

            // Procedural steps: three takes so they never read as one clip on a loop.
            steps = new AudioClip[]
            {
                ProceduralAudio.Step("FigureStep0", 0.34f, 0.975f, 1.3f, 52f, 0.9f, 701),
                ProceduralAudio.Step("FigureStep1", 0.34f, 0.975f, 1.3f, 47f, 0.9f, 702),
                ProceduralAudio.Step("FigureStep2", 0.30f, 0.970f, 1.2f, 58f, 0.9f, 703),
            };
        }

        private void Update()
        {
            using (FrameSpikeLog.Timed("FigureDirector.Update")) UpdateTimed();
        }

        private void UpdateTimed()
        {
            // A client only mirrors the host. The host must have a target before anything else
            // runs, because player is null without one.
            if (following) { Follow(); return; }
            if (serving && !ChooseTarget()) { return; }
            if (brain == null || player == null) return;

            // The host plays once everyone is in; a client follows its own IsPlaying.
            bool playing = serving ? !GameManager.WaitingForEveryone : GameManager.IsPlaying;
            if (!playing || !GameManager.HouseActive)
            {
                // Not playing - hold it still, don't hunt.
                if (agent.enabled) { Halt(); if (agent.isOnNavMesh) agent.velocity = Vector3.zero; }
                return;
            }

            // While it crawls out, the brain is not ticked and nothing else runs.
            if (emerging) { StepEmerging(); return; }

            int items = game != null ? game.ItemsDiscovered : 0;
            bool lit = serving
                ? target != null && target.FlameLit
                : lighter != null && lighter.IsLit;

            // It will not hold the one it caught forever: an unanswered grab counts as failed.
            if (serving && holding && Time.time - catchStartedAt > tuning.catchAnswerTimeout && target != null)
            {
                ServerCatchAnswered(target.OwnerClientId, CatchAnswer.Failed);
            }

            // While it is holding somebody, or recoiling, it does not move.
            if (holding || Time.time < recoilUntil)
            {
                Halt();
                // Flinching shows only during the recoil, not while holding. The collider is off
                // during the recoil.
                Flinching = !holding;
                if (holding) FacePlayer(180f);
                else if (solid != null) solid.enabled = false;
                UpdatePose();
                return;
            }
            Flinching = false;

            bool sees = IsInTheHouse && CanSeePlayer();
            bool arrived = HasArrived();
            // DistanceToPlayer is 999 while it is hidden, so until it appears the brain treats the
            // player as far away.
            brain.Tick(Time.deltaTime, items, DistanceToPlayer, CanReachPlayer(), lit, sees, arrived);

            if (brain.Phase == FigurePhase.Dormant) return;

            // It appears only after the brain leaves Dormant. If there is nowhere to appear, the
            // rest of the frame is skipped.
            if (!IsInTheHouse && !Appear())
            {
                return;
            }

            // Appearing can start the crawl out of the cellar wall, which takes over the frame.
            if (emerging) return;

            if (brain.Phase != lastPhase) OnPhaseChanged(lastPhase, brain.Phase);
            lastPhase = brain.Phase;

            // Solid only while it is after a player.
            if (solid != null) solid.enabled = brain.IsAfterPlayer;

            Walk(items, lit, sees);

            // Arriving at the hiding place.
            if (brain.Phase == FigurePhase.Burned && agent.isOnNavMesh
                && !agent.pathPending && agent.remainingDistance <= agent.stoppingDistance + 0.3f)
            {
                brain.ReachedHidingPlace();
            }
            OpenDoorsInTheWay();
            UpdatePose();
            Footsteps();
            WatchPlayerSpeed();
            Talk(sees);

            // The spray only does anything while it is after a player.
            bool burning = tuning.burningDrivesItOff && brain.IsAfterPlayer && SomeoneBurnsMe(sees);
            // The burning has to be unbroken: a single frame without it resets burnHeld to zero.
            // With burnSecondsToDriveOff at 1.5, it takes 1.5 s of steady spray to drive it off.
            burnHeld = burning ? burnHeld + Time.deltaTime : 0f;
            Flinching = burning;

            // Walk clears isStopped every frame, so it is this Halt, coming after it, that keeps
            // the figure still while it burns.
            if (burning) Halt();
            if (burnHeld > tuning.burnSecondsToDriveOff)
            {
                burnHeld = 0f;
                GetBurned();
            }

            // Within arm's reach, on roughly the same level.
            bool sameLevel = Mathf.Abs(transform.position.y - player.position.y) < FigureTargetPicker.FloorGap;
            bool closeEnough = brain.Phase == FigurePhase.Approaching && !Flinching
                && tuning.CanCatch(items) && sees && sameLevel
                && Time.time >= noCatchUntil;
            if (closeEnough)
            {
                bool grasping = DistanceToPlayer <= tuning.catchDistance;
                bool touching = arrived && DistanceToPlayer <= tuning.reachDistance;
                // Standing at the end of its path, within reachDistance, for reachSeconds counts
                // as a grab even while the player stays beyond catchDistance.
                reaching = touching ? reaching + Time.deltaTime : 0f;
                if (reaching >= tuning.reachSeconds) grasping = true;
                if (grasping) Catch(items);
            }
            else
            {
                reaching = 0f;
                // A strike is considered only when a grab is not. While approaching with grabbing
                // allowed and the player seen, it grabs rather than strikes.
                bool strikes = brain.Phase != FigurePhase.Burned && brain.Phase != FigurePhase.Away
                    && !Flinching && sees && Time.time >= nextStrikeAt
                    && DistanceToPlayer <= tuning.strikeDistance
                    && Mathf.Abs(transform.position.y - player.position.y) < FigureTargetPicker.FloorGap;
                if (strikes) Hit(tuning.strikeDamage, items);
            }

            // Anybody else it touches on the way.
            if (serving && !holding) LashAtAnyoneElse(items);
        }

        /// <summary>
        /// The host only: deals with whoever else it is already in touch with.
        /// </summary>
        private void LashAtAnyoneElse(int items)
        {
            if (brain.Phase == FigurePhase.Burned || brain.Phase == FigurePhase.Away
                || Flinching || Time.time < nextStrikeAt) return;

            candidates.Clear();
            foreach (var p in NetPlayer.All)
            {
                // The current target is dealt with by the main approach, not here.
                if (p == target || !p.IsSpawned || p.State != RunPlayerState.Up) continue;
                if (p.Head == null) continue;
                if (!FigureTargetPicker.InTouch(transform.position, p.transform.position, tuning.strikeDistance)) continue;
                // who keeps the other player's own colliders from blocking the line to their head.
                if (!ClearLine(transform.position + Vector3.up, p.Head.position, p.transform)) continue;
                candidates.Add(new FigureTargetPicker.Candidate
                {
                    id = p.OwnerClientId,
                    position = p.transform.position,
                });
            }
            ulong? struckId = FigureTargetPicker.NearestInTouch(candidates, target == null ? (ulong?)null : target.OwnerClientId,
                transform.position, tuning.strikeDistance);
            NetPlayer struck = struckId.HasValue ? NetPlayer.Of(struckId.Value) : null;

            if (struck == null) return;
            GrabOrSwat(struck, items);
        }

        /// <summary>
        /// Grabs someone within arm's reach if it may, otherwise strikes them. The host only.
        /// </summary>
        private void GrabOrSwat(NetPlayer struck, int items)
        {
            bool grabs = tuning.CanCatch(items);
            if (grabs && tuning.grabSomeoneInItsWay)
            {
                // Within 1.5 s of a slip, someone in its way is neither grabbed nor struck.
                if (Time.time < noCatchUntil) return;
                target = struck;
                player = struck.transform;
                eyes = struck.Head;
                var posted = CoopRun.Instance;
                // FigureTarget is written only when it differs from the new target.
                if (posted != null && posted.IsSpawned && posted.FigureTarget.Value != struck.OwnerClientId)
                {
                    posted.FigureTarget.Value = struck.OwnerClientId;
                }
                Catch(items);
            }
            else
            {
                // While grabbing is not yet allowed, it always leaves after the strike. Otherwise
                // hitOnSomeoneInItsWayEndsTheHunt decides.
                Hit(tuning.strikeDamage, items, struck, thenLeave: !grabs || tuning.hitOnSomeoneInItsWayEndsTheHunt);
            }
        }

        /// <summary>
        /// The same answer as being walked into, for tests that have no body to walk into.
        /// </summary>
        public void TouchedForTests(NetPlayer who)
        {
            GrabOrSwat(who, game != null ? game.ItemsDiscovered : 0);
        }

        private void Catch(int items)
        {
            reaching = 0f;
            if (serving)
            {
                // Without a target or a CoopRun, the host holds nobody.
                if (target == null || CoopRun.Instance == null) return;
                // The figure goes still and keeps its hands on them until the grab is answered.
                holding = true;
                heldClientId = target.OwnerClientId;
                catchStartedAt = Time.time;
                Halt();
                Strike();
                if (library != null)
                {
                    Sound(FigureSound.Growl, SoundLibrary.Pick(library.growls),
                        transform.position + Vector3.up * 1.5f, 1f, Random.Range(0.85f, 0.95f), 20f);
                }
                SayFoundYou();
                CoopRun.Instance.ServerCatch(target.OwnerClientId, tuning.catchDamage);
            }
            else
            {
                // Slipped does nothing here. Any other result that is not Held becomes a plain hit
                // with catch damage, which also sends it away.
                switch (CatchEscape.TryCatch(playerHealth, this, tuning.catchDamage, DeathCause.Figure))
                {
                    case CatchResult.Held:
                        holding = true;
                        Halt();
                        Strike();
                        SayFoundYou();
                        if (library != null) Sound(FigureSound.Growl, SoundLibrary.Pick(library.growls),
                            transform.position + Vector3.up * 1.5f, 1f, Random.Range(0.85f, 0.95f), 20f);
                        break;
                    case CatchResult.Slipped:
                        break;
                    default:
                        Hit(tuning.catchDamage, items);
                        break;
                }
            }
        }

        /// <summary>
        /// The grab is over: escaped, or not.
        /// </summary>
        public void OnEscapeEnded(CatchEscape who, bool escaped)
        {
            // Only the first call per hold goes through; later calls return here.
            if (!holding) return;
            holding = false;

            int items = game != null ? game.ItemsDiscovered : 0;
            if (escaped)
            {
                // Let go, recoil briefly and count as burned.
                recoilUntil = Time.time + 0.8f;
                brain.Burn();
                if (library != null && library.voiceHurt != null)
                {
                    Sound(FigureSound.Hurt, library.voiceHurt, transform.position + Vector3.up * 1.5f,
                        1f, Random.Range(0.95f, 1.05f), 30f);
                }
            }
            else
            {
                Strikes++;
                // The same 1.5 s strike cooldown as a hit.
                nextStrikeAt = Time.time + 1.5f;
                brain.Leave(items);
            }
        }

        private void FacePlayer(float degreesPerSecond)
        {
            Vector3 direction = player.position - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(direction), degreesPerSecond * Time.deltaTime);
            }
        }

        private void OnDisable()
        {
            // This releases the local escape and, on the host, the held client. holding is cleared
            // only after both checks have read it.
            if (holding && playerHealth != null && playerHealth.TryGetComponent(out CatchEscape escape))
            {
                escape.Release();
            }
            if (holding && serving && CoopRun.Instance != null)
            {
                CoopRun.Instance.ServerLetGo(heldClientId);
            }
            holding = false;

            // Hide it for everyone.
            if (serving && CoopRun.Instance != null && CoopRun.Instance.IsSpawned)
            {
                // The last state sent, with only visible and solid cleared, so clients hide it
                // where it last stood.
                var final = CoopRun.Instance.Figure.Value;
                final.visible = false;
                final.solid = false;
                CoopRun.Instance.ServerSetFigure(final);
            }
        }

        private void Hit(float damage, int items, NetPlayer who = null, bool thenLeave = true)
        {
            Strikes++;
            Strike();
            nextStrikeAt = Time.time + 1.5f;

            if (library != null)
            {
                Sound(FigureSound.Growl, SoundLibrary.Pick(library.growls),
                    transform.position + Vector3.up * 1.5f, 1f, Random.Range(1.0f, 1.15f), 20f);
            }

            if (serving)
            {
                // With no one named, the damage goes to the target.
                NetPlayer struckPlayer = who != null ? who : target;
                if (struckPlayer != null && CoopRun.Instance != null)
                {
                    CoopRun.Instance.ServerDamage(struckPlayer.OwnerClientId, damage, DeathCause.Figure);
                }
            }
            else if (playerHealth != null)
            {
                playerHealth.Damage(damage, DeathCause.Figure);
            }
            else if (game != null)
            {
                game.BeginDeath(DeathCause.Figure);
            }

            if (thenLeave)
            {
                brain.Leave(items);
            }
        }

        private bool Appear()
        {
            // The first sighting comes up through the cellar wall.
            if (!appearedOnce && tuning.firstComesFromTheCellar && !tuning.testHuntFromTheStart)
            {
                return StartEmerging();
            }
            appearedOnce = true;

            // The room farthest from the players, with floor under its marker.
            RoomMarker chosen = null;
            float farthestFound = tuning.appearAtLeastThisFar;
            for (int i = 0; i < rooms.Length; i++)
            {
                float distance = serving
                    ? NearestPlayer(rooms[i].transform.position)
                    : Vector3.Distance(rooms[i].transform.position, player.position);
                // farthestFound starts at appearAtLeastThisFar, so a room must be farther than
                // that to qualify. The host measures to the nearest living player; a client
                // measures to its own player.
                if (distance <= farthestFound || !FloorSpot(rooms[i], out _)) continue;
                farthestFound = distance;
                chosen = rooms[i];
            }
            if (chosen == null)
            {
                // With no room qualifying, it stays hidden and Update tries again next frame.
                return false;
            }

            FloorSpot(chosen, out Vector3 spot);
            transform.position = spot;
            agent.enabled = true;
            agent.Warp(spot);

            // Only the model: the brain has to keep running.
            body.gameObject.SetActive(true);
            if (solid != null) solid.enabled = true;
            FrameSpikeLog.Mark("the figure appeared");
            return true;
        }

        /// <summary>
        /// Starts it coming up through the cellar wall. False where there is no floor in front of
        /// the wall, or a player is too close to it.
        /// </summary>
        private bool StartEmerging()
        {
            if (!NavMesh.SamplePosition(CellarCracks.FloorInFront, out NavMeshHit where, 1.5f, NavMesh.AllAreas))
            {
                // With no floor in front of the wall, the cellar entry is given up and every later
                // appearance uses the far rooms.
                appearedOnce = true;
                return false;
            }
            // If a player is too close, this returns false without setting appearedOnce, so the
            // cellar is tried again next frame until the players move off. Only a missing floor in
            // front of the wall gives up the cellar for good.
            if ((serving ? NearestPlayer(where.position) : Vector3.Distance(where.position, player.position))
                < tuning.emergeClearance) return false;

            appearedOnce = true;
            emerging = true;
            FrameSpikeLog.Mark("the figure starts crawling out of the cellar wall");
            emergeDone = 0f;
            emergeTo = where.position;
            emergeFrom = CellarCracks.InsideTheWall(where.position.y);

            transform.SetPositionAndRotation(emergeFrom, Quaternion.LookRotation(CellarCracks.OutOfTheWall));
            // Not the agent: it is moved directly and warped to where it ends up.
            agent.enabled = false;
            if (solid != null) solid.enabled = false;
            body.gameObject.SetActive(true);
            poseBlend = 1f;
            Pose = FigurePose.Crawling;

            if (library != null)
            {
                Sound(FigureSound.GrowlMuffled, SoundLibrary.Pick(library.growls),
                    CellarCracks.WallFoot + Vector3.up * 0.6f, 0.9f, 0.7f, 30f, 1800f);
            }
            return true;
        }

        /// <summary>Counts the movement down and looks after the pose while it does.</summary>
        private void StepEmerging()
        {
            // emergeDone runs from 0 to 1 over emergeSeconds, and SmoothStep eases the slide in
            // and out.
            emergeDone = Mathf.Min(1f, emergeDone + Time.deltaTime / tuning.emergeSeconds);
            transform.position = Vector3.Lerp(emergeFrom, emergeTo, Mathf.SmoothStep(0f, 1f, emergeDone));

            // The pose is set directly rather than through UpdatePose: it comes out crawling.
            poseBlend = 1f;
            Pose = FigurePose.Crawling;
            stepRate = 1f;
            if (animator != null)
            {
                animator.SetFloat(PoseId, 1f);
                // The average crawl speed for the animator: for example, 2 m over 4 s gives 0.5.
                animator.SetFloat(SpeedId, Vector3.Distance(emergeFrom, emergeTo) / tuning.emergeSeconds,
                    0.12f, Time.deltaTime);
                animator.SetFloat(StepRateId, 1f);
                animator.SetBool(FlinchId, false);
            }
            else if (body != null)
            {
                body.localRotation = Quaternion.Euler(78f, 0f, 0f);
                body.localPosition = new Vector3(0f, 0.55f, -0.9f);
            }

            if (emergeDone < 1f) return;

            emerging = false;
            // The agent is re-enabled and warped only at the end, so it is placed on the NavMesh
            // at the floor spot, not inside the wall.
            agent.enabled = true;
            agent.Warp(emergeTo);
            // Solidity is restored from the brain, the same way UpdateTimed sets it.
            if (solid != null) solid.enabled = brain.IsAfterPlayer;
        }

        private static bool FloorSpot(RoomMarker room, out Vector3 spot)
        {
            spot = room.transform.position;
            if (!NavMesh.SamplePosition(room.transform.position, out NavMeshHit hit, 1.5f, NavMesh.AllAreas))
            {
                return false;
            }
            // A hit more than 0.3 m above or below the marker belongs to a different floor.
            if (Mathf.Abs(hit.position.y - room.transform.position.y) > 0.3f)
            {
                return false;
            }
            spot = hit.position;
            return true;
        }

        /// <summary>
        /// Whether there is a complete path to the player, cached for a second per player. True
        /// while it cannot ask for a path at all.
        /// </summary>
        private bool CanWalkTo(NetPlayer p)
        {
            // Returns true when no path can be asked for, so before it appears nobody is ruled out
            // as unreachable.
            if (!IsInTheHouse || agent == null || !agent.enabled || !agent.isOnNavMesh) return true;

            if (routeTo.TryGetValue(p.OwnerClientId, out (float at, bool ok) cached) && Time.time - cached.at < 1f)
            {
                return cached.ok;
            }
            if (routeScratch == null) routeScratch = new NavMeshPath();
            // No floor under them counts as not being walked to.
            bool found = NavMesh.SamplePosition(p.transform.position, out var on, 1.5f, NavMesh.AllAreas)
                && NavMesh.CalculatePath(transform.position, on.position, NavMesh.AllAreas, routeScratch)
                && routeScratch.status == NavMeshPathStatus.PathComplete;
            // Unreachable answers are cached too, so an out-of-reach player is checked again at
            // most once a second.
            routeTo[p.OwnerClientId] = (Time.time, found);
            return found;
        }

        /// <summary>
        /// True while the end of its path is within reach of the player, measured across the floor
        /// and not in height.
        /// </summary>
        private bool CanReachPlayer()
        {
            // Outside Approaching, or while a path is pending, the player counts as reachable.
            if (!agent.enabled || agent.pathPending || brain.Phase != FigurePhase.Approaching) return true;
            Vector3 gap = agent.pathEndPosition - player.position;
            gap.y = 0f;
            return gap.magnitude <= tuning.reachDistance;
        }

        /// <summary>
        /// True once it has finished walking to where it was sent while approaching.
        /// </summary>
        private bool HasArrived()
        {
            if (!agent.enabled || agent.pathPending || brain.Phase != FigurePhase.Approaching) return false;
            if (agent.hasPath)
            {
                // Allows 0.15 m of slack past the stopping distance.
                return agent.remainingDistance <= agent.stoppingDistance + 0.15f;
            }
            // No path: arrived only on the same floor and within stopping distance of the goal.
            Vector3 offset = approachGoal - transform.position;
            float vertical = Mathf.Abs(offset.y);
            offset.y = 0f;
            // approachGoal comes from Walk. More than 0.6 m up or down is another floor.
            return vertical < 0.6f && offset.magnitude <= agent.stoppingDistance + 0.15f;
        }

        private void OnPhaseChanged(FigurePhase from, FigurePhase to)
        {
            if (to == FigurePhase.Away)
            {
                awaySpot = FarRoom();
            }
            else if (to == FigurePhase.Burned)
            {
                // Scurries well away from the player.
                awaySpot = RandomRoom(tuning.scurryAtLeastThisFar);
            }
            if (to == FigurePhase.Watching && library != null && voice != null)
            {
                Say(voice.Arrived(Time.time, VoiceFacts(CanSeePlayer())));
            }

            if (to == FigurePhase.Approaching && library != null)
            {
                // A voice line if there is one to say, otherwise sometimes a muffled growl.
                FigureLine heard = voice != null
                    ? voice.StartedApproaching(Time.time, VoiceFacts(CanSeePlayer()))
                    : FigureLine.None;
                if (heard != FigureLine.None)
                {
                    Say(heard);
                }
                else if (Random.value < 0.4f)
                {
                    Sound(FigureSound.GrowlMuffled, SoundLibrary.Pick(library.growls),
                        transform.position + Vector3.up * 1.5f, 0.7f, Random.Range(0.75f, 0.9f), 30f,
                        muffle: 2500f);
                }
            }
        }

        // The last answer of NearestSpotInReachOf, what it was asked for and when.
        private Vector3 reachGoalFor = new Vector3(float.MaxValue, 0f, 0f);
        private float reachGoalAt = -1f;

        /// <summary>
        /// Rings probed around the player's feet; the last one is set to the reach distance.
        /// </summary>
        static readonly float[] ProbeRadii = { 0.6f, 1f, 1.4f, 2f };

        /// <summary>No new grab before this time, after a player slipped out of one.</summary>
        private float noCatchUntil = -999f;

        /// <summary>
        /// Where it will stop while approaching: the nearest floor spot to the player's feet with
        /// nothing solid between that spot and them.
        /// </summary>
        private Vector3 NearestSpotInReachOf(Vector3 target)
        {
            // reachGoalFor starts at float.MaxValue, so the first squared difference overflows to
            // infinity and the first call always probes.
            float sinceLast = (target - reachGoalFor).sqrMagnitude;
            float freshFor = Time.time - reachGoalAt;
            // The last spot is reused for up to 0.5 s while the target has moved under 0.3 m (0.09
            // is 0.3 squared). It is also reused while the target has moved under 0.5 m (0.25),
            // but only within the first 0.25 s. So a target that has moved 0.4 m gets a fresh
            // answer once 0.25 s have passed.
            if (freshFor < 0.5f && (sinceLast < 0.09f || (sinceLast < 0.25f && freshFor < 0.25f)))
            {
                return reachGoal;
            }
            reachGoalFor = target;
            reachGoalAt = Time.time;

            reachGoal = target;
            float best = float.MaxValue;

            if (NavMesh.SamplePosition(target, out NavMeshHit beside, tuning.reachDistance, NavMesh.AllAreas)
                && NothingBetween(beside.position, target))
            {
                reachGoal = beside.position;
                return reachGoal;
            }

            // The last ring follows the tuning's reach distance. The array is static, so the value
            // written here is shared by every FigureDirector.
            ProbeRadii[3] = tuning.reachDistance;

            foreach (float radius in ProbeRadii)
            {
                for (int i = 0; i < 12; i++)
                {
                    // Twelve directions per ring, 30 degrees apart.
                    float angle = i * Mathf.PI / 6f;
                    Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    if (!NavMesh.SamplePosition(target + offset, out NavMeshHit floor, 0.5f, NavMesh.AllAreas)) continue;
                    // Not a floor above or below the player.
                    if (Mathf.Abs(floor.position.y - target.y) > FigureTargetPicker.FloorGap) continue;
                    // Squared distances are compared here. best stays float.MaxValue until some
                    // probe passes both the height check and the line check, and the fallback
                    // below relies on that.
                    float distance = (floor.position - target).sqrMagnitude;
                    if (distance >= best || !NothingBetween(floor.position, target)) continue;
                    best = distance;
                    reachGoal = floor.position;
                }
            }

            // Nothing clear anywhere: the nearest floor spot, if there is one.
            if (best == float.MaxValue
                && NavMesh.SamplePosition(target, out NavMeshHit nearestFloor, tuning.reachDistance, NavMesh.AllAreas))
            {
                reachGoal = nearestFloor.position;
            }

            return reachGoal;
        }

        /// <summary>Per player: when a path was last asked for, and whether one was found.</summary>
        private readonly Dictionary<ulong, (float at, bool ok)> routeTo = new Dictionary<ulong, (float, bool)>();

        /// <summary>The path scratch, allocated once it is asked for.</summary>
        private NavMeshPath routeScratch;
        private static readonly RaycastHit[] betweenHits = new RaycastHit[32];

        /// <summary>
        /// Nothing solid between a floor spot and the target: character controllers and the
        /// figure itself do not count.
        /// </summary>
        private static bool NothingBetween(Vector3 floorSpot, Vector3 target)
        {
            Vector3 from = floorSpot + Vector3.up * 1.2f;
            Vector3 to = target + Vector3.up * 1.2f;
            // Raised 1.2 m so the line runs at chest height, not along the floor. Any hit other
            // than a character controller or a figure blocks.
            int hits = Physics.RaycastNonAlloc(from, to - from, betweenHits, Vector3.Distance(from, to),
                ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var hit = betweenHits[i].collider;
                if (hit is CharacterController) continue;
                if (hit.GetComponentInParent<FigureDirector>() != null) continue;
                return false;
            }
            return true;
        }

        private void Walk(int items, bool lit, bool sees)
        {
            // Cleared every frame. Halt calls later in the same frame stop it again.
            agent.isStopped = false;

            if (brain.Phase != FigurePhase.Watching)
            {
                BackingAway = false;
                walkingToBackOffSpot = false;
            }

            switch (brain.Phase)
            {
                case FigurePhase.Approaching:
                    agent.acceleration = 5f;
                    agent.speed = tuning.Speed(items, lit);
                    // Close in once it may grab; otherwise stand off.
                    agent.stoppingDistance = tuning.CanCatch(items) ? 0.4f
                        : sees ? tuning.StandOff(items) : tuning.standOffMinimum;
                    Vector3 reachable = NearestSpotInReachOf(player.position);
                    // Re-asked when the spot moves, on a clock, and when it has no path.
                    if ((reachable - agent.destination).sqrMagnitude > 0.04f
                        || Time.time >= nextApproachPath
                        || (!agent.hasPath && !agent.pathPending))
                    {
                        nextApproachPath = Time.time + 0.25f;
                        agent.SetDestination(reachable);
                    }
                    // Kept for HasArrived to use when the agent has no path.
                    approachGoal = reachable;
                    break;

                case FigurePhase.Watching:
                    // Backs away when the player comes too close and there is somewhere to go.
                    if (DistanceToPlayer < tuning.StandOff(items) * tuning.backsAwayInside
                        && FindSpotToBackOffTo(items, out Vector3 backOff))
                    {
                        BackingAway = true;
                        walkingToBackOffSpot = true;
                        agent.speed = tuning.backAwaySpeed;
                        agent.acceleration = 12f;
                        agent.stoppingDistance = 0.2f;
                        agent.SetDestination(backOff);
                        break;
                    }
                    BackingAway = false;

                    if (walkingToBackOffSpot)
                    {
                        // Still getting there.
                        if (agent.pathPending || agent.remainingDistance > 0.4f)
                        {
                            break;
                        }
                        walkingToBackOffSpot = false;
                    }
                    Halt();
                    // Looks at the player while it decides, so it reads as waiting rather than
                    // frozen.
                    Vector3 toPlayer = player.position - transform.position;
                    toPlayer.y = 0f;
                    if (toPlayer.sqrMagnitude > 0.01f)
                    {
                        transform.rotation = Quaternion.RotateTowards(transform.rotation,
                            Quaternion.LookRotation(toPlayer), 90f * Time.deltaTime);
                    }
                    break;

                default:
                    agent.speed = brain.Phase == FigurePhase.Burned
                        ? tuning.scurrySpeed
                        : tuning.Speed(items, lit) * tuning.withdrawSpeedMultiplier;
                    agent.acceleration = brain.Phase == FigurePhase.Burned ? 30f : 5f;
                    agent.stoppingDistance = 0.5f;
                    agent.SetDestination(awaySpot);
                    break;
            }
        }

        /// <summary>
        /// A floor spot in one of the three rooms farthest from the player, picked at random.
        /// </summary>
        private Vector3 FarRoom()
        {
            // A copy rather than sorting `rooms` itself.
            RoomMarker[] sorted = (RoomMarker[])rooms.Clone();
            // Sorted farthest first. The pick is made among the first three, or fewer when there
            // are fewer rooms.
            System.Array.Sort(sorted, (a, b) => Vector3.Distance(b.transform.position, player.position)
                .CompareTo(Vector3.Distance(a.transform.position, player.position)));

            // Six random tries for a floor spot, then it stays where it is.
            for (int i = 0; i < 6; i++)
            {
                RoomMarker marker = sorted[Random.Range(0, Mathf.Min(3, sorted.Length))];
                if (FloorSpot(marker, out Vector3 spot)) return spot;
            }
            return transform.position;
        }

        /// <summary>
        /// The best floor spot a few metres further from the player, reachable in a straight line
        /// over the NavMesh: the more distance it gains the better, and in sight of the player
        /// counts extra.
        /// </summary>
        private bool FindSpotToBackOffTo(int items, out Vector3 spot)
        {
            spot = transform.position;

            Vector3 away = transform.position - player.position;
            away.y = 0f;
            // When it stands on the player, it falls back to the direction opposite the player's
            // facing.
            if (away.sqrMagnitude < 0.01f) away = -player.forward;
            away.Normalize();

            float bestScore = float.MinValue;
            bool found = false;
            foreach (float swing in new[] { 0f, 35f, -35f, 70f, -70f, 110f, -110f })
            {
                Vector3 direction = Quaternion.Euler(0f, swing, 0f) * away;

                // Both the 4 m spot and the 2.5 m spot are scored. The nearer one counts where the
                // far one has no floor.
                foreach (float distance in new[] { 4f, 2.5f })
                {
                    if (!NavMesh.SamplePosition(transform.position + direction * distance, out NavMeshHit candidate,
                        1f, NavMesh.AllAreas)) continue;
                    // More than 0.6 m up or down is another floor.
                    if (Mathf.Abs(candidate.position.y - transform.position.y) > 0.6f) continue;

                    // Has to be walkable the whole way there.
                    if (NavMesh.Raycast(transform.position, candidate.position, out _, NavMesh.AllAreas)) continue;
                    float gained = Vector3.Distance(candidate.position, player.position) - DistanceToPlayer;
                    // Spots that gain less than half a metre are not taken.
                    if (gained < 0.5f) continue;

                    bool inSight = ClearLine(candidate.position + Vector3.up, eyes.position);
                    // Being in sight adds 5, so a seen spot beats an unseen one unless the unseen
                    // spot gains more than 5 m extra. Each degree of swing costs 0.01. For
                    // example, 2 m gained, in sight, at a 70 degree swing scores 2 + 5 - 0.7 =
                    // 6.3.
                    float score = gained + (inSight ? 5f : 0f) - Mathf.Abs(swing) * 0.01f;
                    if (score <= bestScore) continue;
                    bestScore = score;
                    spot = candidate.position;
                    found = true;
                }
            }
            return found;
        }

        // Reused between calls rather than allocated fresh each frame.
        private readonly List<FigureTargetPicker.Candidate> candidates = new List<FigureTargetPicker.Candidate>();

        /// <summary>
        /// A random room at least this far from the player, or a far room if there is none.
        /// </summary>
        private Vector3 RandomRoom(float atLeastThisFar)
        {
            Vector3 chosenAnswer = transform.position;
            int foundCount = 0;
            foreach (RoomMarker marker in rooms)
            {
                if (Vector3.Distance(marker.transform.position, player.position) < atLeastThisFar) continue;
                if (FloorSpot(marker, out Vector3 spot))
                {
                    // Reservoir sampling, uniform across every qualifying room.
                    foundCount++;
                    // Random.Range with ints excludes the upper bound, so the k-th qualifying room
                    // replaces the choice with chance 1/k. With three rooms, the third is kept
                    // with chance 1/3, and each of the three ends up at 1/3.
                    if (Random.Range(0, foundCount) == 0) chosenAnswer = spot;
                }
            }
            return foundCount > 0 ? chosenAnswer : FarRoom();
        }

        /// <summary>
        /// Opens a closed inner door near it while it is moving. The exits are left alone.
        /// </summary>
        private void OpenDoorsInTheWay()
        {
            // 0.01 is 0.1 squared, so doors open only while it moves faster than 0.1 m/s, and at
            // most every half second.
            if (Time.time < nextDoorAt || agent.velocity.sqrMagnitude < 0.01f) return;

            for (int i = 0; i < doors.Length; i++)
            {
                Door door = doors[i];
                if (door == null || door.isExit || door.IsOpen) continue;

                // Within 1.7 metres and more or less level with it.
                Vector3 doorway = doorways[i];
                // 2.89 is 1.7 squared.
                if ((doorway - transform.position).sqrMagnitude > 2.89f) continue;
                if (Mathf.Abs(doorway.y - transform.position.y) > 1.5f) continue;

                // The loop carries on after opening, so every door in range opens this frame.
                door.ForceOpen(transform.position);
                nextDoorAt = Time.time + 0.5f;
            }
        }

        private void UpdatePose()
        {
            FigurePose desired = FigurePose.Standing;

            // The cast starts 0.3 m up, so a hit at distance d means something solid 0.3 + d above
            // its feet. It therefore hunches under anything lower than standingHeight. Its own
            // colliders are ignored.
            if (Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.up, out RaycastHit overhead,
                tuning.standingHeight, ~0, QueryTriggerInteraction.Ignore)
                && !overhead.collider.transform.IsChildOf(transform)
                && overhead.distance < tuning.standingHeight - 0.3f)
            {
                desired = FigurePose.Hunched;
            }
            // Doorways and stairs override the hunch.
            if (NearADoorway() || OnStairs()) desired = FigurePose.Crawling;

            // Burned, it keeps low while it is still moving.
            if (brain.Phase == FigurePhase.Burned && agent.velocity.sqrMagnitude > 0.25f)
            {
                desired = FigurePose.Crawling;
            }

            Pose = desired;

            // Eased rather than snapped, both ways.
            float target = desired == FigurePose.Crawling ? 1f
                : desired == FigurePose.Hunched ? 0.4f : 0f;
            poseBlend = Mathf.MoveTowards(poseBlend, target,
                Time.deltaTime * (brain.Phase == FigurePhase.Burned ? 5f : 1.6f));

            if (body != null)
            {
                // An animated model is driven through its animator; the block stand-in is tilted.
                if (animator != null)
                {
                    float speed = agent.enabled ? agent.velocity.magnitude : 0f;
                    // Both strides are 1 m/s, so the lerp gives 1 whatever the pose.
                    float stride = Mathf.Lerp(AnimatedWalkSpeed, AnimatedCrawlSpeed, poseBlend);
                    animator.SetFloat(PoseId, poseBlend);
                    animator.SetFloat(SpeedId, speed, 0.12f, Time.deltaTime);
                    // Above the stride, the step rate scales with speed, capped at 3.5. At 2 m/s
                    // with a 1 m/s stride it is 2. At or below the stride it stays 1.
                    stepRate = speed > stride ? Mathf.Min(speed / stride, 3.5f) : 1f;
                    animator.SetFloat(StepRateId, stepRate);
                    animator.SetBool(FlinchId, Flinching);
                }
                else
                {
                    body.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 78f, poseBlend), 0f, 0f);
                    body.localPosition = new Vector3(0f,
                        Mathf.Lerp(0f, 0.55f, poseBlend),
                        Mathf.Lerp(0f, -0.9f, poseBlend));
                }
            }
        }

        // Drives the modelled body's stepping rate.
        private float stepRate = 1f;

        /// <summary>Near any doorway in the layout, at the floor it belongs to.</summary>
        private bool NearADoorway()
        {
            for (int i = 0; i < doors.Length; i++)
            {
                if (Mathf.Abs(doorways[i].y - transform.position.y) >= 1.5f) continue;
                Vector2 gap = new Vector2(doorways[i].x - transform.position.x,
                    doorways[i].z - transform.position.z);
                // 1.5 m across the floor.
                if (gap.sqrMagnitude < 1.5f * 1.5f) return true;
            }
            return false;
        }

        /// <summary>On the stairs: off the level of any floor, the storeys being 3.2 metres apart.</summary>
        private bool OnStairs()
        {
            // A height counts as level with a storey when it lies between 0.2 m below and 0.25 m
            // above a multiple of 3.2 m. For example, y = 3.1 gives Repeat(3.3, 3.2) - 0.2 = -0.1,
            // which is level. y = 1.0 gives 1.2 - 0.2 = 1.0, which is on the stairs.
            return Mathf.Repeat(transform.position.y + 0.2f, 3.2f) - 0.2f > 0.25f;
        }

        private void Footsteps()
        {
            strideLeft -= agent.velocity.magnitude * Time.deltaTime;
            if (strideLeft > 0f) return;

            // The next footfall comes after 0.7 m when crawling or 1.15 m when upright. strideLeft
            // counts the metres travelled down to zero.
            strideLeft = Pose == FigurePose.Crawling ? 0.7f : 1.15f;

            Subtitles.Caption("steps-behind-heavy",
                OneShotAudio.Play(FigureStep(), transform.position, 0.75f, Random.Range(0.85f, 1.05f),
                18f, 0f));
        }

        /// <summary>
        /// A footfall sample for the surface under it, falling back to the procedural step.
        /// </summary>
        private AudioClip FigureStep()
        {
            // Returns null where there is no sample for the surface, hence the procedural
            // fallback.
            AudioClip step = CreatureSteps.Pick(
                "Figure", transform.position, false, out _);
            if (step != null) return step;
            return steps[Random.Range(0, steps.Length)];
        }

        private void GetBurned()
        {
            brain.Burn();
            if (library != null && library.voiceHurt != null)
            {
                Sound(FigureSound.Hurt, library.voiceHurt,
                    transform.position + Vector3.up * 1.5f, 1f, Random.Range(0.95f, 1.05f), 30f);
            }
        }

        /// <summary>True while someone has it in their spray now.</summary>
        private bool SomeoneBurnsMe(bool sees)
        {
            if (!serving)
            {
                // The flame has to be spraying, close, and aimed at it.
                return lighter != null && lighter.IsSpraying
                    && DistanceToPlayer <= tuning.sprayReach && PlayerIsFacingMe() && sees;
            }

            // Anyone spraying it from where it can be seen, not only the one it is after.
            foreach (var p in NetPlayer.All)
            {
                if (!p.IsSpawned || p.State != RunPlayerState.Up) continue;
                // Only a flame that is lit, burning and spraying counts.
                if (!p.FlameLit || !p.FlameBurning || !p.FlameSpraying) continue;
                if (p.Head == null) continue;
                if (Vector3.Distance(transform.position, p.transform.position) > tuning.sprayReach) continue;

                Vector3 toMe = transform.position + Vector3.up * 1.2f - p.Head.position;
                // A dot above 0.3 means within about 72 degrees of where their head points,
                // measured to its chest 1.2 m up.
                if (Vector3.Dot(p.Head.forward, toMe.normalized) <= 0.3f) continue;

                if (!ClearLine(transform.position + Vector3.up, p.Head.position)) continue;
                return true;
            }
            return false;
        }

        private bool ChooseTarget()
        {
            // The held player is gone: let go and leave.
            if (holding)
            {
                // While holding, the target is kept and no new pick is made. Only a target that is
                // gone falls through to a new choice.
                if (target != null) return true;
                holding = false;
                // The release goes out by the stored client id, because target is null by now.
                if (CoopRun.Instance != null) CoopRun.Instance.ServerReleaseHeld(heldClientId);
                if (brain != null) brain.Leave(game != null ? game.ItemsDiscovered : 0);
            }

            // Living players near the house that it can walk to.
            candidates.Clear();
            foreach (var p in NetPlayer.All)
            {
                if (!p.IsSpawned || p.State != RunPlayerState.Up) continue;
                if (!HouseZone.IsNear(p.transform.position) || !CanWalkTo(p)) continue;
                candidates.Add(new FigureTargetPicker.Candidate
                {
                    id = p.OwnerClientId,
                    position = p.transform.position,
                });
            }
            // Nobody qualifies: anyone alive who is not in a safe seat.
            if (candidates.Count == 0)
            {
                foreach (var p in NetPlayer.All)
                {
                    if (p.IsSpawned && p.State == RunPlayerState.Up && !SafeSeat.IsSafe(p.OwnerClientId))
                    {
                        candidates.Add(new FigureTargetPicker.Candidate
                        {
                            id = p.OwnerClientId,
                            position = p.transform.position,
                        });
                    }
                }
            }

            // Once the hunt is on, the nearest; otherwise the picker chooses.
            ulong? pick = Hunt.IsOn
                ? FigureTargetPicker.Nearest(candidates, transform.position,
                    target == null ? (ulong?)null : target.OwnerClientId, 2f)
                : picker.Pick(candidates, Time.deltaTime);
            target = pick.HasValue ? NetPlayer.Of(pick.Value) : null;
            player = target != null ? target.transform : null;
            eyes = target != null ? target.Head : null;

            var run = CoopRun.Instance;
            if (run != null && run.IsSpawned)
            {
                // ulong.MaxValue is posted when there is no target.
                ulong wanted = pick ?? ulong.MaxValue;
                if (run.FigureTarget.Value != wanted) run.FigureTarget.Value = wanted;
            }
            if (target == null && agent.enabled) Halt();
            return target != null;
        }

        /// <summary>
        /// The distance from <paramref name="point"/> to the closest living player, or a very large
        /// number if there is none.
        /// </summary>
        private float NearestPlayer(Vector3 point)
        {
            // 9999 with nobody alive, so every room passes the distance test.
            float nearest = 9999f;
            foreach (var p in NetPlayer.All)
            {
                if (p.IsSpawned && p.State == RunPlayerState.Up)
                {
                    nearest = Mathf.Min(nearest, Vector3.Distance(point, p.transform.position));
                }
            }
            return nearest;
        }

        /// <summary>
        /// What somebody said back to the grab. Server only, because this is what decides whether
        /// the figure is still holding anyone.
        /// </summary>
        public void ServerCatchAnswered(ulong from, CatchAnswer answer)
        {
            if (!serving) return;

            // Whatever the answer, that player is no longer held.
            var run = CoopRun.Instance;
            // The release is sent for whoever answered, before the checks below.
            if (run != null) run.ServerReleaseHeld(from);

            // Answers from anyone other than the held target, or answers arriving after the hold
            // has ended, stop here. Their release has already been sent above.
            if (!holding || target == null || from != target.OwnerClientId) return;

            int items = game != null ? game.ItemsDiscovered : 0;
            switch (answer)
            {
                case CatchAnswer.Escaped:
                    OnEscapeEnded(null, true);
                    break;
                case CatchAnswer.Failed:
                    // Failed means catch damage, after which OnEscapeEnded counts a strike and
                    // sends it away.
                    if (CoopRun.Instance != null)
                    {
                        CoopRun.Instance.ServerDamage(from, tuning.catchDamage, DeathCause.Figure);
                    }
                    OnEscapeEnded(null, false);
                    break;
                // Slipped changes no phase: the figure stays after them, but cannot grab again for
                // 1.5 s.
                case CatchAnswer.Slipped:
                    // Let go, and no new grab for a moment.
                    holding = false;
                    noCatchUntil = Time.time + 1.5f;
                    break;
                // Any other answer: let go and strike with catch damage, which also sends it away.
                default:
                    holding = false;
                    Hit(tuning.catchDamage, items);
                    break;
            }
        }

        private void Halt()
        {
            // The agent is stopped only when it is enabled and on the NavMesh, since Unity reports
            // an error for isStopped otherwise.
            if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
        }

        /// <summary>For the tests: take hold the way walking into it does, since no body is built for them to walk into.</summary>
        public void CatchForTests()
        {
            Catch(game != null ? game.ItemsDiscovered : 0);
        }

        /// <summary>The model's swing, shown on every client too; the block stand-in has no animator.</summary>
        private void Strike()
        {
            if (animator != null)
            {
                animator.SetTrigger(StrikeId);
            }
            if (serving && CoopRun.Instance != null)
            {
                CoopRun.Instance.ServerFigureStrike();
            }
        }

        /// <summary>
        /// A sound played here and, on the host, sent to everyone.
        /// </summary>
        private void Sound(FigureSound kind, AudioClip clip, Vector3 at, float volume, float pitch, float range,
            float muffle = 0f)
        {
            if (clip != null)
            {
                // A muffle of zero or less plays unmuffled.
                OneShotAudio.Play(clip, at, volume, pitch, range, muffle > 0f ? muffle : 0f);
            }
            if (serving && CoopRun.Instance != null)
            {
                // Only the kind, position and pitch go out. Clients choose their own growl,
                // volume, range and muffle for each kind in PlayFromServer.
                CoopRun.Instance.ServerFigureSound(kind, at, pitch, -1);
            }
        }

        /// <summary>A client's copy of what the host made it do.</summary>
        public void PlayFromServer(FigureSound kind, Vector3 at, float pitch, int variant = -1)
        {
            if (library == null) return;

            switch (kind)
            {
                case FigureSound.Growl:
                    OneShotAudio.Play(SoundLibrary.Pick(library.growls), at, 1f, pitch, 20f, 0f);
                    break;
                case FigureSound.GrowlMuffled:
                    OneShotAudio.Play(SoundLibrary.Pick(library.growls), at, 0.7f, pitch, 30f, 2500f);
                    break;
                case FigureSound.Hurt:
                    OneShotAudio.Play(library.voiceHurt, at, 1f, pitch, 30f, 0f);
                    break;
                default:
                    PlayLine(kind, variant, at, pitch);
                    break;
            }
        }

        /// <summary>Everything readable about the player and the hunt, for what it is about to say.</summary>
        private FigureVoiceFacts VoiceFacts(bool sees)
        {
            return new FigureVoiceFacts
            {
                phase = brain.Phase,
                distance = DistanceToPlayer,
                sees = sees,
                playerRunning = runningFor >= tuning.voice.runningSeconds,
                playerNearExit = PlayerIsNearAnExit(),
                hasNameClip = NameClipForTarget() != null,
            };
        }

        /// <summary>
        /// Lets the voice decide whether to say something this frame.
        /// </summary>
        private void Talk(bool sees)
        {
            if (library == null || voice == null) return;
            Say(voice.Tick(Time.time, Time.deltaTime, VoiceFacts(sees)));
        }

        /// <summary>What it says when it catches someone.</summary>
        private void SayFoundYou()
        {
            if (library != null && voice != null) Say(voice.Caught(Time.time));
        }

        /// <summary>
        /// The player's speed across the floor, from their position between frames. The first
        /// reading after a change of player is discarded.
        /// </summary>
        private void WatchPlayerSpeed()
        {
            if (player == null) return;
            // For a new player, the stored position belongs to someone else, so speed and running
            // time restart from zero.
            if (player != lastPlayer)
            {
                lastPlayer = player;
                lastPlayerPosition = player.position;
                playerSpeed = 0f;
                runningFor = 0f;
                return;
            }

            float dt = Time.deltaTime;
            // A paused frame would otherwise divide by zero.
            if (dt <= 0f) return;
            Vector3 moved = player.position - lastPlayerPosition;
            moved.y = 0f;
            lastPlayerPosition = player.position;
            float raw = moved.magnitude / dt;

            if (raw < 10f)
            {
                // The same exponential easing at rate 8, about 12.5% of the way per frame at 60
                // fps. Readings of 10 m/s or more, such as a teleport, are dropped.
                playerSpeed = Mathf.Lerp(playerSpeed, raw, 1f - Mathf.Exp(-8f * dt));
            }

            runningFor = playerSpeed >= tuning.voice.runningSpeed ? runningFor + dt : 0f;
        }

        /// <summary>Near any exit, on about the same level - for the "way out" voice line.</summary>
        private bool PlayerIsNearAnExit()
        {
            if (player == null || doors == null) return false;
            float within = tuning.voice.exitWithin;
            for (int i = 0; i < doors.Length; i++)
            {
                if (doors[i] == null || !doors[i].isExit) continue;
                Vector3 gap = doorways[i] - player.position;
                if (Mathf.Abs(gap.y) >= 2f) continue;
                if (gap.x * gap.x + gap.z * gap.z > within * within) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The clip of the target's own name, or null if there is none.
        /// </summary>
        private AudioClip NameClipForTarget()
        {
            if (library == null) return null;
            if (!serving) return library.NameFor(null);
            if (target == null) return null;
            return library.NameFor(LocalCharacter.IdOf(target));
        }

        /// <summary>The name clip by the roster number that was sent with the sound.</summary>
        private AudioClip NameClipFor(int rosterNumber)
        {
            // A negative number plays NameFor(null). A number not found in the roster plays
            // voiceName.
            if (rosterNumber < 0) return library.NameFor(null);
            var roster = CharacterRoster.Load();
            var c = roster.Get(rosterNumber);
            if (c == null) return library.voiceName;
            return library.NameFor(c.id);
        }

        private void Say(FigureLine line)
        {
            FigureSound kind;
            switch (line)
            {
                case FigureLine.ICanSeeYou: kind = FigureSound.ICanSeeYou; break;
                case FigureLine.Name: kind = FigureSound.Name; break;
                case FigureLine.Stay: kind = FigureSound.Stay; break;
                case FigureLine.DontGo: kind = FigureSound.DontGo; break;
                case FigureLine.ComeCloser: kind = FigureSound.ComeCloser; break;
                case FigureLine.WhereAreYouGoing: kind = FigureSound.WhereAreYouGoing; break;
                case FigureLine.FoundYou: kind = FigureSound.FoundYou; break;
                case FigureLine.Breath: kind = FigureSound.Breath; break;
                default: return;
            }

            // Only the name line, on the host, carries the target's character number. Everything
            // else sends -1.
            int variant = line == FigureLine.Name && serving && target != null ? target.Character.Value : -1;
            // The sighting line and the name at a fixed pitch; the rest vary a little.
            float pitch = line == FigureLine.ICanSeeYou || line == FigureLine.Name ? 0.95f : Random.Range(0.95f, 1f);
            // Breath plays from 1.4 m up, the spoken lines from 1.8 m.
            Vector3 at = transform.position + Vector3.up * (line == FigureLine.Breath ? 1.4f : 1.8f);
            PlayLine(kind, variant, at, pitch);
            if (serving && CoopRun.Instance != null)
            {
                CoopRun.Instance.ServerFigureSound(kind, at, pitch, variant);
            }
        }

        /// <summary>One of the voice lines.</summary>
        private void PlayLine(FigureSound kind, int variant, Vector3 at, float pitch)
        {
            if (library == null) return;
            switch (kind)
            {
                case FigureSound.ICanSeeYou:
                    OneShotAudio.Play(library.voiceICanSeeYou, at, 0.8f, pitch, 25f, 0f);
                    break;
                case FigureSound.Name:
                    OneShotAudio.Play(NameClipFor(variant), at, 0.8f, pitch, 25f, 0f);
                    break;
                case FigureSound.Stay:
                    OneShotAudio.Play(library.voiceStay, at, 0.9f, pitch, 25f, 0f);
                    break;
                case FigureSound.DontGo:
                    OneShotAudio.Play(library.voiceDontGo, at, 1f, pitch, 30f, 0f);
                    break;
                case FigureSound.ComeCloser:
                    OneShotAudio.Play(library.voiceComeCloser, at, 0.95f, pitch, 28f, 0f);
                    break;
                case FigureSound.WhereAreYouGoing:
                    OneShotAudio.Play(library.voiceWhereAreYouGoing, at, 1f, pitch, 28f, 0f);
                    break;
                case FigureSound.FoundYou:
                    OneShotAudio.Play(library.voiceFoundYou, at, 1f, pitch, 30f, 0f);
                    break;
                case FigureSound.Breath:
                    // Muffled and short-ranged.
                    OneShotAudio.Play(library.voiceBreath, at, 0.9f, pitch, 14f, 2200f);
                    break;
            }
        }

        /// <summary>
        /// A client's copy of the host's swing.
        /// </summary>
        public void StrikeFromServer()
        {
            if (animator != null) animator.SetTrigger(StrikeId);
        }

        /// <summary>
        /// The host only: say where the figure stands and what it is doing, once a frame.
        /// </summary>
        private void LateUpdate()
        {
            // Sent every frame on the host.
            if (!serving) return;
            var run = CoopRun.Instance;
            if (run == null) return;

            run.ServerSetFigure(new FigureState
            {
                visible = IsInTheHouse,
                flinching = Flinching,
                solid = IsInTheHouse && solid != null && solid.enabled,
                position = transform.position,
                yaw = transform.eulerAngles.y,
                speed = agent.enabled ? agent.velocity.magnitude : 0f,
                pose = poseBlend,
                stepRate = stepRate,
            });
        }

        /// <summary>True on the host, which runs the figure.</summary>
        private bool serving;
        /// <summary>True on a client, which only shows what the host sends.</summary>
        private bool following;

        /// <summary>On a client, the player, health and eyes are its own local ones.</summary>
        private void TakeLocalPlayer()
        {
            lighter = LocalPlayer.Lighter;

            var controller = LocalPlayer.Controller;
            if (controller != null)
            {
                player = controller.transform;
                playerHealth = controller.GetComponent<PlayerHealth>();
            }
            if (Camera.main != null) eyes = Camera.main.transform;
        }

        private void Follow()
        {
            // The client's own body spawns after Start, so it is taken once it is there.
            if (player == null || lighter == null) TakeLocalPlayer();
            var run = CoopRun.Instance;
            if (run != null) ShowFromServer(run.Figure.Value);
        }

        /// <summary>
        /// The host's report, applied to this body: position and facing eased towards it, the
        /// animator's numbers taken as they are, and footsteps from the reported speed.
        /// </summary>
        public void ShowFromServer(FigureState s)
        {
            if (body == null) return;

            if (body.gameObject.activeSelf != s.visible) body.gameObject.SetActive(s.visible);
            // Solid only while visible.
            if (solid != null && solid.enabled != (s.visible && s.solid)) solid.enabled = s.visible && s.solid;
            // While hidden, the transform is left alone. If it reappears more than 3 m away, it
            // snaps into place.
            if (!s.visible) return;

            // A snapshot that far off is a teleport, not something to ease through.
            float blend = 1f - Mathf.Exp(-12f * Time.deltaTime);
            // 3 * 3 is a squared distance, so anything more than 3 m off snaps into place.
            if ((transform.position - s.position).sqrMagnitude > 3 * 3)
            {
                transform.position = s.position;
            }
            else
            {
                transform.position = Vector3.Lerp(transform.position, s.position, blend);
            }
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, s.yaw, 0f), blend);

            Flinching = s.flinching;
            poseBlend = s.pose;
            // The 0.4 that UpdatePose aims for when hunched falls between 0.2 and 0.7, so a client
            // reads it back as Hunched.
            Pose = poseBlend > 0.7f ? FigurePose.Crawling : poseBlend > 0.2f ? FigurePose.Hunched : FigurePose.Standing;

            if (animator != null)
            {
                animator.SetFloat(PoseId, poseBlend);
                animator.SetFloat(SpeedId, s.speed, 0.12f, Time.deltaTime);
                animator.SetFloat(StepRateId, s.stepRate);
                animator.SetBool(FlinchId, s.flinching);
            }
            else
            {
                body.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 78f, poseBlend), 0f, 0f);
                body.localPosition = new Vector3(0f,
                    Mathf.Lerp(0f, 0.55f, poseBlend),
                    Mathf.Lerp(0f, -0.9f, poseBlend));
            }

            // Spaced by the distance it has moved.
            strideLeft -= s.speed * Time.deltaTime;
            // steps is null before Start.
            if (strideLeft > 0f || steps == null) return;
            strideLeft = Pose == FigurePose.Crawling ? 0.7f : 1.15f;
            Subtitles.Caption("steps-behind-heavy",
                OneShotAudio.Play(FigureStep(), transform.position, 0.75f,
                    UnityEngine.Random.Range(0.85f, 1.05f), 18f, 0f));
        }

        /// <summary>True while the player's view points towards it.</summary>
        private bool PlayerIsFacingMe()
        {
            if (eyes == null) return false;
            Vector3 toMe = transform.position + Vector3.up * 1.2f - eyes.position;
            // The same 0.3 dot and 1.2 m height as the host's spray check.
            return Vector3.Dot(eyes.forward, toMe.normalized) > 0.3f;
        }

        /// <summary>True while nothing solid is between it and the player's eyes - furniture counts.</summary>
        public bool CanSeePlayer()
        {
            if (eyes == null) return false;
            return ClearLine(transform.position + Vector3.up, eyes.position);
        }

        /// <summary>
        /// Nothing solid between two points: floors, walls and furniture count; the figure itself,
        /// the player and <c>who</c> don't.
        /// </summary>
        private bool ClearLine(Vector3 from, Vector3 to)
        {
            return ClearLine(from, to, null);
        }

        private bool ClearLine(Vector3 from, Vector3 to, Transform who)
        {
            Vector3 delta = to - from;

            // The hits come unsorted, and any other collider blocks.
            int hitCount = Physics.RaycastNonAlloc(from, delta.normalized, sightHits, delta.magnitude, ~0,
                QueryTriggerInteraction.Ignore);
            for (int h = 0; h < hitCount; h++)
            {
                var collider = sightHits[h].collider;
                var hitTransform = collider.transform;
                // Its own colliders, the current player's and who's do not block.
                if (hitTransform.IsChildOf(transform)) continue;
                if (hitTransform.IsChildOf(player)) continue;
                if (who != null && hitTransform.IsChildOf(who)) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hits of the line-of-sight raycast, allocated once rather than each call.
        /// </summary>
        private static readonly RaycastHit[] sightHits = new RaycastHit[16];
    }
}
