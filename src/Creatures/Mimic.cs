using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using Husk.Figure;
using Husk.Items;
using Husk.Lighter;
using Husk.Net;
using Husk.Net.Voice;
using Husk.World;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Husk.Creatures
{
    [RequireComponent(typeof(NavMeshAgent))]
    public class Mimic : MonoBehaviour
    {
        public static Mimic Instance { get; private set; }

        // Every mimic out there, by index.
        private static readonly List<Mimic> all = new List<Mimic>();
        public static IReadOnlyList<Mimic> All => all;
        public int Index { get; private set; }

        // Where the two bodies are loaded from.
        public const string TrueBodyPath = "Creatures/MimicTrueBody";
        public const string NormalBodyPath = "Creatures/MimicNormalBody";

        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int PoseId = Animator.StringToHash("Pose");
        private static readonly int HuntId = Animator.StringToHash("Hunt");
        private static readonly int StrikeId = Animator.StringToHash("Strike");
        private static readonly int CopyId = Animator.StringToHash("Copy");
        private static readonly int RevealId = Animator.StringToHash("Reveal");

        public MimicBrain Brain => brain;
        public MimicVoices Voices => voices;
        public MimicSpeech Speech => speech;
        public int Answers { get; private set; }

        // The name of the player it stands as, and whether it is talking.
        public string LookName { get; private set; }
        public bool Talking => mouth != null && mouth.Talking;
        public int FramesHeard => mouth != null ? mouth.FramesReceived : 0;

        public bool TrueFormShown => shownCharacter < 0;
        public int ShownCharacter => shownCharacter;
        public int ShownPose { get; private set; }
        public int Growls { get; private set; }

        private readonly List<MimicPlayer> players = new List<MimicPlayer>();
        private readonly List<MimicFood> food = new List<MimicFood>();
        /// <summary>
        /// ulong.MaxValue marks no player, and lookCharacter -1 the true form. A fresh mimic tells
        /// "nobody, true form".
        /// </summary>
        private MimicNet told = new MimicNet
            { skinOf = MimicBrain.Nobody, lookOf = MimicBrain.Nobody, lookCharacter = -1 };
        private MimicTuning tuning;
        private MimicBrain brain;
        private MimicVoices voices;
        private MimicSpeech speech;
        private NavMeshAgent agent;
        private Husk.Audio.SoundLibrary sounds;
        private float lastTalkerAt = -99f;
        private float nextTell;
        private float nextPath;
        private float nextCrossingLook;
        private Vector3 pathGoal;
        private bool lookingAbout;
        private float lookAboutYaw;
        private float sayingUntil = -1f;
        private FigureDirector figure;

        // The places worth searching, each found once.
        private readonly List<Vector3> searchSpots = new List<Vector3>();
        private readonly HashSet<Vector3Int> spotsKnown = new HashSet<Vector3Int>();
        private float nextSpotLook;
        private Vector3 spotChecked;

        // The doorways the mesh does not join, so it can step through them itself.
        private List<Crossing> crossings;

        public class Crossing
        {
            public Husk.World.Door door;
            public Vector3 near;
            public Vector3 far;
        }

        private Crossing via;
        private Crossing stepping;
        private bool crossing;
        private float crossT;
        private float crossFirst;
        private float crossLength;
        private Vector3 crossFrom;
        private Vector3 crossMiddle;
        /// <summary>
        /// Metres per second along the crossing.
        /// </summary>
        private const float CrossingSpeed = 2.6f;

        private static NavMeshPath reachPath;

        // The last one it heard talking, and when.
        private NetPlayer lastTalker;

        private GameObject trueBody;
        private Animator trueAnimator;
        private CharacterBody lookBody;
        private Animator lookAnimator;
        private GameObject lighter;
        private LighterFlame lighterFlame;
        private VoicePlayback mouth;

        // The player's clips and the mimic's own, for the worn body.
        private RuntimeAnimatorController playerController;
        private RuntimeAnimatorController mimicController;

        // To tell a counter has gone up, and to play only the right clip.
        private bool countersKnown;
        private bool ownClips;
        private byte seenStrikes;
        private byte seenCopies;
        private byte seenReveals;
        private byte seenTrueReveals;
        private int shownCharacter = -1;
        private byte seenScreeches;
        private byte seenHops;
        private float hopStarted = -99f;
        private const float HopSeconds = 0.55f;
        private const float HopHeight = 0.42f;
        private float ownClipsUntil = -1f;

        // The screech, made once and kept.
        private static CreatureSounds.MadeInTheBackground screechClips;
        private static readonly int[] ScreechSeeds = { 11, 23, 37 };

        // What the worn body holds, and the dog it growls near.
        private int heldShown = -1;
        private int heldSubShown;
        private GameObject held;
        private float nextGrowl;
        private VDog dogSeen;
        private float nextDogLook;

        // The character each worn player had, kept after they leave.
        private readonly Dictionary<ulong, int> characterOf = new Dictionary<ulong, int>();

        // The statics are cleared when the domain is not reloaded between plays.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            hooked = false;
            TestPlayers.Clear();
            all.Clear();
            nextIndex = 0;
            screechClips = null;
        }

        // The index the next mimic made is given.
        private static int nextIndex;
        private static bool hooked;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            // Guards against hooking twice in the same play session.
            if (hooked)
            {
                return;
            }

            hooked = true;
            // Removing before adding keeps exactly one subscription.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            MaybeMake(SceneManager.GetActiveScene());
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            MaybeMake(scene);
        }

        private static void MaybeMake(Scene scene)
        {
            // Made only in the Mansion scene, only online, and only when no mimic is alive.
            if (scene.name != "Mansion" || all.Count > 0 || !GameManager.Online)
            {
                return;
            }

            // A new hunt starts with no play styles.
            PlayStyles.Clear();

            // Each one is put in a different region of the dense forest, two at
            // most.
            IReadOnlyList<UnityEngine.Rect> regions = DenseForest.Regions;
            if (regions == null || regions.Count == 0)
            {
                return;
            }

            for (int i = 0; i < regions.Count && i < 2; i++)
            {
                // A region whose corner is (100, 200) asks for (145, 0, 240), sampled from 50 m
                // above within 80 m.
                Vector3 wanted = new Vector3(
                    regions[i].xMin + 45f, 0f,
                    regions[i].yMin + 40f);
                if (!NavMesh.SamplePosition(
                    wanted + Vector3.up * 50f, out NavMeshHit hit, 80f, NavMesh.AllAreas))
                {
                    continue;
                }

                GameObject obj = new GameObject(i == 0 ? "Mimic" : "Mimic " + (i + 1));
                SceneManager.MoveGameObjectToScene(obj, scene);
                obj.transform.position = hit.position;
                // The index reaches Awake through a static because AddComponent runs Awake before
                // it returns; a region whose sampling fails is skipped, so the second mimic can be
                // made with index 1 while no index 0 exists.
                nextIndex = i;
                obj.AddComponent<Mimic>();
            }
        }

        private void Awake()
        {
            // The index is taken and the static reset to 0, so any mimic made some other way than
            // MaybeMake comes up as index 0.
            Index = nextIndex;
            nextIndex = 0;
            // Index 0 always takes Instance; a higher index takes it only while none is set, so a
            // lone "Mimic 2" still becomes Instance.
            if (Index == 0 || Instance == null)
            {
                Instance = this;
            }

            all.Add(this);
            // Kept sorted by index, so all[0] is the lowest index and OnDestroy hands Instance to
            // it.
            all.Sort((a, b) => a.Index.CompareTo(b.Index));
            tuning = MimicTuning.Load();
            brain = new MimicBrain(tuning, Random.Range(1, int.MaxValue), Index);
            voices = new MimicVoices(tuning, Random.Range(1, int.MaxValue));
            speech = new MimicSpeech(tuning, Random.Range(1, int.MaxValue));

            agent = GetComponent<NavMeshAgent>();
            agent.radius = 0.35f;
            agent.height = 1.8f;
            agent.acceleration = 24f;
            agent.angularSpeed = 480f;
            agent.stoppingDistance = 0.4f;
            agent.autoBraking = true;
            agent.speed = tuning.wanderSpeed;

            AmbienceDirector ambience = Object.FindAnyObjectByType<AmbienceDirector>();
            if (ambience != null)
            {
                sounds = ambience.Library;
            }

            if (!CoopLaunch.IsDedicatedServer)
            {
                MakeBodies();
            }

            StartScreeches();

            CreatureSteps steps = gameObject.AddComponent<CreatureSteps>();
            steps.creature = "Mimic";
            // The foot follows what the creature is standing as: its own form,
            // unless something is being worn, in which case the worn player's.
            steps.Creature = () => TrueFormShown ? "Mimic" : "Player";
            steps.strideAtWalk = 0.8f;
            steps.stridePerSpeed = 0.1f;
            steps.volume = 0.55f;
            steps.maxDistance = 16f;

            // These events live on after the mimic; OnDestroy removes all three.
            VoiceRelay.HeardOnServer += Heard;
            VoiceRelay.MimicSpoke += Spoke;
            VoiceRelay.MimicSaid += SaidPhrase;
        }

        private void OnDestroy()
        {
            VoiceRelay.HeardOnServer -= Heard;
            VoiceRelay.MimicSpoke -= Spoke;
            VoiceRelay.MimicSaid -= SaidPhrase;
            all.Remove(this);
            if (Instance == this)
            {
                Instance = all.Count > 0 ? all[0] : null;
            }
        }

        private static bool Online => GameManager.Online && CoopRun.Instance != null &&
            CoopRun.Instance.IsSpawned;
        private static bool IAmTheServer => CoopNetwork.Instance != null
            && CoopNetwork.Instance.IsServer;

        private void Update()
        {
            using (FrameSpikeLog.Timed("Mimic.Update"))
            {
                UpdateTimed();
            }
        }

        private void UpdateTimed()
        {
            if (screechClips != null)
            {
                screechClips.Step();
            }

            // Offline the agent is stopped and nothing is shown.
            if (!Online)
            {
                if (agent.isOnNavMesh)
                {
                    agent.isStopped = true;
                }

                return;
            }

            // Not while everyone is still being waited for.
            if (IAmTheServer && !GameManager.WaitingForEveryone)
            {
                Think();
            }
            else if (agent.enabled)
            {
                // Off the server the agent is switched off, so it does not steer the transform
                // against the position blended in by Show.
                agent.enabled = false;
            }

            // Every machine shows what the server put out, by whatever it is
            // standing as and told it is holding.
            Show(Time.deltaTime);
        }

        // The brain works on the server only.
        private void Think()
        {
            CoopRun run = CoopRun.Instance;
            System.Collections.Generic.IReadOnlyList<NetPlayer> netPlayers = NetPlayer.All;
            players.Clear();
            bool hunting = Hunt.IsOn;
            for (int i = 0; i < netPlayers.Count; i++)
            {
                NetPlayer p = netPlayers[i];
                // Escaped players and those SafeSeat marks safe are never handed to the brain.
                if (p == null || !p.IsSpawned || p.State == RunPlayerState.Escaped ||
                    SafeSeat.IsSafe(p.OwnerClientId))
                {
                    continue;
                }

                players.Add(new MimicPlayer
                {
                    id = p.OwnerClientId,
                    position = p.transform.position,
                    up = p.State == RunPlayerState.Up,
                    downed = p.State == RunPlayerState.Downed,
                    crouching = p.IsCrouching,
                    lit = p.FlameLit,
                    // In the hunt, out of the moonlight.
                    shaded = hunting
                        && !MoonCover.InMoonlight(p.transform.position, 6f)
                });
            }

            // The machine-free path's ghosts, so a test can be an encounter
            // without a second machine.
            players.AddRange(TestPlayers);

            // Only index 0 watches, so with two mimics each frame is counted into the play styles
            // once.
            if (Index == 0)
            {
                WatchHowTheyPlay();
            }

            for (int i = 0; i < players.Count; i++)
            {
                // A player worn by another mimic is marked worn here, so two mimics do not work on
                // the same one.
                if (WornByAnother(players[i].id))
                {
                    MimicPlayer p = players[i];
                    p.worn = true;
                    players[i] = p;
                }
            }

            // Food somebody has not eaten, as the server sees it.
            run.ServerFoodLying(food);

            // Within 0.3 m past the stopping distance counts as arrived.
            bool arrived = !agent.pathPending && agent.isOnNavMesh &&
                agent.remainingDistance <= agent.stoppingDistance + 0.3f;
            voices.Tick(Time.realtimeSinceStartup);
            if (Time.time >= nextSpotLook)
            {
                nextSpotLook = Time.time + 20f;
                LookForSpots();
            }
            brain.Tick(Time.deltaTime, transform.position, players, food, hunting, arrived);

            // Each brain result of ulong.MaxValue, or Ate below 0, means nothing happened this
            // tick.
            if (brain.Struck != MimicBrain.Nobody)
            {
                run.ServerDamage(brain.Struck, brain.StruckDamage, DeathCause.Mimic);
            }

            if (brain.LetGo != MimicBrain.Nobody)
            {
                run.ServerMimicLetGo(brain.LetGo, transform.position);
            }

            if (brain.TookSkin != MimicBrain.Nobody)
            {
                // What it takes is what it comes out as. A set belongs to
                // its owner, who carries the radio anyway, so nothing is
                // taken from it here.
                NetPlayer taken = NetPlayer.Of(brain.TookSkin);
                ThingKind kind = taken != null ? taken.HeldKind : ThingKind.None;
                // A radio is never copied into the worn hand.
                if (kind == ThingKind.Radio)
                {
                    kind = ThingKind.None;
                }
                told.heldKind = (byte)kind;
                told.heldSub = taken != null ? taken.HeldSub : 0;
            }
            // Letting go is handled after the skin, so taking and letting go in one tick leaves it
            // holding nothing.
            if (brain.LetGo != MimicBrain.Nobody)
            {
                // Letting go, it holds nothing.
                told.heldKind = (byte)ThingKind.None;
                told.heldSub = 0;
            }

            if (brain.Ate >= 0)
            {
                run.ServerEatDrop(brain.Ate);
            }

            if (brain.SkinOf != MimicBrain.Nobody)
            {
                Talk();
            }

            // Every open of the act is kept as a count, so a backlog still makes
            // one row for each.
            if (brain.StrikeStarted)
            {
                told.strikes++;
            }

            if (brain.CopyStarted)
            {
                told.copies++;
            }

            if (brain.RevealStarted)
            {
                told.reveals++;
            }

            if (brain.TrueRevealStarted)
            {
                told.trueReveals++;
            }

            // The screech is a count like the rest.
            if (brain.ScreechNow)
            {
                told.screeches++;
                Screeches++;
            }

            if (brain.State == MimicState.Disguised)
            {
                Act();
            }

            // A hop is counted like the rest, only while disguised.
            if (brain.Disguise.HopNow && brain.State == MimicState.Disguised)
            {
                told.hops++;
                Hops++;
            }

            Walk();
            TellTheOthers(run, hunting);
        }

        private void Walk()
        {
            if (crossing)
            {
                StepThrough();
                return;
            }

            if (!agent.enabled)
            {
                agent.enabled = true;
            }

            if (!agent.isOnNavMesh)
            {
                if (NavMesh.SamplePosition(transform.position, out NavMeshHit back, 3f, NavMesh.AllAreas))
                {
                    agent.Warp(back.position);
                }
                else
                {
                    return;
                }
            }

            // The agent's speed never drops below 0.1; standing still is done with isStopped
            // instead.
            agent.speed = Mathf.Max(0.1f, brain.Speed);
            bool still = brain.Speed <= 0.01f;
            agent.isStopped = still;

            // A route is laid again when the goal has moved on the clock, every
            // second and a half anyway, or at once when it has jumped far.
            Vector3 moved = brain.Goal - pathGoal;
            // 36 is 6 m squared, and 0.25 below is 0.5 m squared. Laid at t = 10, nextPath is
            // 10.5: the route is laid again from 10.5 if the goal moved over 0.5 m, at 12
            // regardless, and at once on a jump of over 6 m.
            bool far = moved.sqrMagnitude > 36f;
            if (!still && ((Time.time >= nextPath && (brain.Goal - pathGoal).sqrMagnitude > 0.25f)
                || Time.time >= nextPath + 1.5f
                || far))
            {
                nextPath = Time.time + 0.5f;
                pathGoal = brain.Goal;
                if (NavMesh.SamplePosition(brain.Goal, out NavMeshHit ground, 4f, NavMesh.AllAreas))
                {
                    Vector3 destination = ground.position;
                    // A goal in another room is reached through the doorway, so
                    // the route goes that way. Two rooms joined only through the
                    // passage to the outside still reach each other the long way
                    // round, so the check is having to cross the house at all,
                    // not whether the outdoors joins them.
                    bool through = (brain.SkinOf != MimicBrain.Nobody
                            || HouseZone.IsNear(transform.position))
                        && HouseZone.IsNear(transform.position) != HouseZone.IsNear(destination);
                    if (!through)
                    {
                        via = null;
                    }
                    else if (Time.time >= nextCrossingLook || far)
                    {
                        nextCrossingLook = Time.time + 1f;
                        via = null;
                        // No way at all from here is not the only way: a
                        // doorway the mesh does not join can still be crossed.
                        if (!Reaches(transform.position, destination)
                            && FindCrossing(destination, out Crossing found))
                        {
                            via = found;
                        }
                    }
                    if (via != null)
                    {
                        destination = via.near;
                    }
                    agent.SetDestination(destination);
                }
            }

            // The door is checked every frame, not on the cadence of the look
            // above.
            if (via != null && Flat(transform.position, via.near) < 1f)
            {
                StartCrossing(via);
            }

            if (still && brain.State == MimicState.Disguised && brain.Disguise.LookingAround
                && !TalkerNear(out Vector3 _))
            {
                // May not spin, and stops where it started, as the brain rules.
                if (!lookingAbout)
                {
                    lookingAbout = true;
                    lookAboutYaw = transform.eulerAngles.y;
                }

                // A LookDegreesPerSecond of 50 gives a rate of 2; the rate is held between 0.4 and
                // 2.5. The yaw swings at most 72 degrees either side of where it started, turned
                // at up to 120 degrees a second.
                float speed = Mathf.Clamp(brain.Disguise.LookDegreesPerSecond / 25f, 0.4f, 2.5f);
                float yaw = lookAboutYaw
                    + Mathf.Sin(Time.time * 0.55f * speed) * 60f
                    + Mathf.Sin(Time.time * 1.3f * speed) * 12f;
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.Euler(0f, yaw, 0f), 120f * Time.deltaTime);
                return;
            }
            else
            {
                lookingAbout = false;
            }

            // Standing still it faces the thing it is watching.
            if (still)
            {
                Vector3 steady;
                // A talker heard in the last 4 seconds is faced before the brain's goal.
                Vector3 towards = (TalkerNear(out Vector3 heard) ? heard : brain.Goal) - transform.position;
                towards.y = 0f;
                if ((brain.Target != MimicBrain.Nobody || TalkerNear(out steady))
                    && towards.sqrMagnitude > 0.01f)
                {
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                        Quaternion.LookRotation(towards), 300f * Time.deltaTime);
                }
            }
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            return Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));
        }

        public int LureCalls { get; private set; }
        public int FigureCalls { get; private set; }
        public int Hops { get; private set; }

        // Every standing player not worn is watched each frame, so the play
        // styles build up over the hunt.
        private void WatchHowTheyPlay()
        {
            float seconds = Time.deltaTime;
            foreach (NetPlayer player in NetPlayer.All)
            {
                if (!player.IsSpawned || player.State != RunPlayerState.Up
                    || player.WornByMimic)
                {
                    continue;
                }

                Transform eye = player.Head != null
                    ? player.Head : player.transform;
                PlayStyles.Of(player.OwnerClientId).Observe(
                    seconds, player.transform.position, eye.eulerAngles.y,
                    player.IsCrouching, player.FlameLit);
            }
        }

        public int PickUps { get; private set; }

        private void Act()
        {
            MimicDisguise doing = brain.Disguise;

            if (doing.CallNow)
            {
                MimicVoices.Clip call = voices.Pick(brain.SkinOf, true);
                if (call != null)
                {
                    Say(call);
                    // The call has been made aloud, so its line may come back.
                    speech.Said(Time.realtimeSinceStartup, call.Seconds, 0f);
                }
                LureCalls++;
            }

            if (doing.FigureCallFor != MimicDisguise.Nobody)
            {
                if (figure == null)
                {
                    figure = Object.FindAnyObjectByType<FigureDirector>();
                }

                if (figure != null && figure.ServerSummon(doing.FigureCallFor))
                {
                    FigureCalls++;
                }
            }

            if (doing.PickedUp)
            {
                PickUps++;
            }

            // A spot it cannot reach from here is given up on at once.
            if (doing.Mode == DisguiseMode.Searching && doing.Spot != spotChecked)
            {
                spotChecked = doing.Spot;
                if (!Reaches(transform.position, doing.Spot))
                {
                    searchSpots.Remove(doing.Spot);
                    doing.GiveUpSearch();
                }
            }
        }

        // Sets the mimic down at a place in the loaded scene, on the mesh, for
        // the tests. The agent is off the mesh while a map is midway coming in,
        // so it is switched on and the spot is walked onto.
        public void ServerPlaceForTests(Vector3 at)
        {
            crossing = false;
            if (!agent.enabled)
            {
                agent.enabled = true;
            }

            if (NavMesh.SamplePosition(at, out NavMeshHit hit, 6f, NavMesh.AllAreas))
            {
                agent.Warp(hit.position);
            }
            else
            {
                transform.position = at;
            }

            nextPath = 0f;
        }

        // Every pickup the level holds joins the places worth going for, once,
        // so the brain can search the floor instead of standing in a room with
        // nothing lying in it. The mansion's loot is island-spawned, so the set
        // grows as each part comes alive; the brain is handed it whenever a
        // spot has been added.
        private void LookForSpots()
        {
            AddSpots(Object.FindObjectsByType<ThingPickup>(FindObjectsSortMode.None));
            AddSpots(Object.FindObjectsByType<ItemPickup>(FindObjectsSortMode.None));
            AddSpots(Object.FindObjectsByType<FuelPickup>(FindObjectsSortMode.None));
            AddSpots(Object.FindObjectsByType<SprayPickup>(FindObjectsSortMode.None));
            AddSpots(Object.FindObjectsByType<ComfortPickup>(FindObjectsSortMode.None));
            // The brain is given this same list object, so later additions reach it too.
            brain.SearchSpots = searchSpots;
        }

        private void AddSpots<T>(T[] found) where T : Component
        {
            for (int i = 0; i < found.Length; i++)
            {
                Vector3 where = found[i].transform.position;
                // Things in the same metre count as one, so the list does not
                // carry the same thing twice.
                if (spotsKnown.Add(Vector3Int.RoundToInt(where))
                    && NavMesh.SamplePosition(where, out NavMeshHit hit, 1.6f,
                        NavMesh.AllAreas))
                {
                    searchSpots.Add(hit.position);
                }
            }
        }

        public IReadOnlyList<Vector3> SearchSpots => searchSpots;

        // Whoever another mimic is wearing is marked as worn for this one.
        private bool WornByAnother(ulong id)
        {
            for (int i = 0; i < all.Count; i++)
            {
                Mimic one = all[i];
                if (one != this && one.brain != null && one.brain.SkinOf == id)
                {
                    return true;
                }
            }

            return false;
        }

        // How many screeches have been made, and how many this machine has heard
        // (every machine hears the tell, so the anxious ones are local).
        public int Screeches { get; private set; }
        public int ScreechesHeard { get; private set; }

        private NetworkVariable<MimicNet> Shared => CoopRun.Instance.MimicOf(Index);

        public IReadOnlyList<Crossing> Crossings
        {
            get
            {
                // Found on first use, when the map's doors exist.
                if (crossings == null)
                {
                    FindCrossings();
                }

                return crossings;
            }
        }

        // Whether the mesh walks from one spot to the other all the way.
        private static bool Reaches(Vector3 from, Vector3 to)
        {
            if (reachPath == null)
            {
                // A single path object, reused for every query.
                reachPath = new NavMeshPath();
            }

            return NavMesh.CalculatePath(from, to, NavMesh.AllAreas, reachPath) &&
                reachPath.status == NavMeshPathStatus.PathComplete;
        }

        // Every doorway with standing room on both sides whose two sides the
        // mesh does not join, once each way. Found once, because a hunt can
        // pass the same door a hundred times and the sampling behind it is not
        // free.
        private void FindCrossings()
        {
            crossings = new List<Crossing>();
            foreach (Husk.World.Door door in Object.FindObjectsByType<Husk.World.Door>(FindObjectsSortMode.None))
            {
                if (door.sealedShut)
                {
                    continue;
                }

                Vector3 centre = door.DoorwayCentre;
                Vector3 through = door.ThroughTheDoorway;
                if (!SideOfDoorway(centre, through, out Vector3 one)
                    || !SideOfDoorway(centre, -through, out Vector3 other))
                {
                    continue;
                }

                // A doorway the mesh already joins is left to the agent. An unjoined one gets two
                // entries, one for each way through.
                if (Reaches(one, other))
                {
                    continue;
                }

                crossings.Add(new Crossing { door = door, near = one, far = other });
                crossings.Add(new Crossing { door = door, near = other, far = one });
            }
        }

        // A spot on the mesh a step or more out from the middle of the opening,
        // along the given way and not off to the side.
        private static bool SideOfDoorway(Vector3 centre, Vector3 outward, out Vector3 spot)
        {
            spot = default;
            // It tries 1.3 m out, then steps of 1.1 m, and the first spot that passes wins, so the
            // nearest usable one is kept.
            for (float outBy = 1.3f; outBy <= 9f; outBy += 1.1f)
            {
                if (!NavMesh.SamplePosition(centre + outward * outBy,
                    out NavMeshHit hit, 1.2f, NavMesh.AllAreas))
                {
                    continue;
                }

                Vector3 one = hit.position - centre;
                one.y = 0f;
                float along = Vector3.Dot(one, outward);
                // Behind the opening, off to the side of it, or on another floor.
                if (along < 0.4f || (one - outward * along).magnitude > 1.5f
                    || Mathf.Abs(hit.position.y - centre.y) > 1.5f)
                {
                    continue;
                }

                spot = hit.position;
                return true;
            }

            return false;
        }

        // The nearest open doorway it can walk to, whose far side walks on to
        // the goal.
        private bool FindCrossing(Vector3 goal, out Crossing best)
        {
            best = null;
            float bestDistance = float.MaxValue;
            foreach (Crossing one in Crossings)
            {
                if (one.door == null || !one.door.IsOpen)
                {
                    continue;
                }

                float near = Flat(transform.position, one.near);
                // The distance test comes first, so a crossing farther than the best one skips
                // both path queries.
                if (near >= bestDistance || !Reaches(transform.position, one.near)
                    || !Reaches(one.far, goal))
                {
                    continue;
                }

                best = one;
                bestDistance = near;
            }

            return best != null;
        }

        private void StartCrossing(Crossing door)
        {
            stepping = door;
            via = null;
            crossing = true;
            crossT = 0f;
            crossFrom = transform.position;
            // Without a door it turns at the midpoint between where it stands and the far side.
            crossMiddle = door.door != null ? door.door.DoorwayCentre
                : (crossFrom + door.far) * 0.5f;
            // The middle's height is set halfway between the two ends, so the walk does not dip to
            // the doorway's centre height.
            crossMiddle.y = Mathf.Lerp(crossFrom.y, door.far.y, 0.5f);
            crossFirst = Vector3.Distance(crossFrom, crossMiddle);
            // The length is at least 0.5 m, which keeps the per-frame step finite. With 1.5 m to
            // the middle and 2 m on, the length is 3.5 m, about 1.35 s at 2.6 m/s.
            crossLength = Mathf.Max(0.5f, crossFirst
                + Vector3.Distance(crossMiddle, door.far));
            // The agent comes off the mesh while it walks over;
            // it is put back where it lands.
            agent.enabled = false;
        }

        private void StepThrough()
        {
            // It stops where it stands with the agent back on. If that is off the mesh, Walk warps
            // it back from up to 3 m away, or holds it still.
            if (stepping.door != null && (stepping.door.locked || stepping.door.sealedShut))
            {
                // Shut underneath it: back to the long way round.
                crossing = false;
                agent.enabled = true;
                return;
            }

            // crossT is the share of the whole length walked, from 0 to 1.
            crossT += Time.deltaTime * CrossingSpeed / crossLength;
            Vector3 to = stepping.far;
            float walked = Mathf.Clamp01(crossT) * crossLength;
            bool outward = walked < crossFirst;
            transform.position = outward
                ? Vector3.Lerp(crossFrom, crossMiddle, walked / Mathf.Max(0.01f, crossFirst))
                : Vector3.Lerp(crossMiddle, to,
                    (walked - crossFirst) / Mathf.Max(0.01f, crossLength - crossFirst));
            Vector3 direction = outward ? crossMiddle - crossFrom : to - crossMiddle;
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(direction);
            }

            if (crossT < 1f)
            {
                return;
            }

            crossing = false;
            agent.enabled = true;
            // The agent was off while the transform moved, so it is warped to the landing, and
            // nextPath 0 lays a fresh route on the next tick.
            agent.Warp(to);
            nextPath = 0f;
        }

        public bool CrossingNow => crossing;

        // The state is written at once when something that counts changes, and
        // otherwise every few hundredths of a second.
        private void TellTheOthers(CoopRun run, bool hunting)
        {
            ulong look = brain.LookOf;
            told.active = true;
            told.position = transform.position;
            told.yaw = transform.eulerAngles.y;
            // While crossing the agent is off and has no velocity, so a fixed walking speed is
            // told for the animation.
            told.speed = crossing ? 2.4f
                : (agent.enabled && agent.isOnNavMesh ? agent.velocity.magnitude : 0f);
            told.pose = (byte)brain.Pose;
            told.hunting = hunting;
            told.skinOf = brain.SkinOf;
            told.lookOf = look;
            // With no look told, the character is -1, the true form.
            told.lookCharacter = look == MimicBrain.Nobody ? -1 : CharacterOf(look);
            NetPlayer followed = brain.Target != MimicBrain.Nobody
                ? NetPlayer.Of(brain.Target) : null;
            // Crawling, and carrying something by hand, are told so the
            // worn body shows them, as a player's own body does. A body
            // laid down is neither crouching nor holding anything.
            told.crouch = brain.SkinOf != MimicBrain.Nobody
                && (brain.Disguise.Crouch || brain.Disguise.PickedUp);
            told.lit = brain.SkinOf != MimicBrain.Nobody && brain.Disguise.Lit;
            told.pitch = LookPitch(followed);

            MimicNet old = run.MimicOf(Index).Value;
            // Only the counters and the look, pose, crouch, lit and held kind force a write.
            // Position, yaw, speed, pitch, hunting and heldSub go out on the clock alone, at most
            // 20 writes a second with the 0.05 s gap.
            bool same = told.strikes == old.strikes && told.copies == old.copies
                && told.reveals == old.reveals && told.trueReveals == old.trueReveals
                && told.screeches == old.screeches && told.hops == old.hops
                && told.skinOf == old.skinOf
                && told.lookCharacter == old.lookCharacter
                && told.pose == old.pose && told.crouch == old.crouch
                && told.lit == old.lit && told.heldKind == old.heldKind;
            if (Time.unscaledTime < nextTell && same)
            {
                return;
            }

            // Unscaled time, so a changed time scale does not slow or stop the tell.
            nextTell = Time.unscaledTime + 0.05f;
            run.ServerSetMimic(told, Index);
        }

        // The character a worn player has, kept once seen: a player who has
        // since left is still dressed as he was.
        private int CharacterOf(ulong player)
        {
            NetPlayer net = NetPlayer.Of(player);
            if (net != null && net.Character.Value >= 0)
            {
                characterOf[player] = net.Character.Value;
            }

            // A player never seen with a character gets character 0.
            return characterOf.TryGetValue(player, out int character)
                ? character
                : 0;
        }

        // A player's id has changed: what the mimic knows of them moves over, so
        // the worn body and the tell do not name a player who is no longer to be
        // found.
        public void ServerRenamed(ulong from, ulong to)
        {
            brain.Renamed(from, to);
            voices.Renamed(from, to);
            if (Index == 0)
            {
                PlayStyles.Renamed(from, to);
            }

            // The old key is kept beside the new one.
            if (characterOf.TryGetValue(from, out int character))
            {
                characterOf[to] = character;
            }
        }

        // The voice relay passes on every frame an open mic sends. Every one is
        // kept as a voice to copy; a player other than the worn one talking
        // within hearing is noted, to be answered.
        private void Heard(ulong player, byte[] frame)
        {
            // The highest eight ids, up to ulong.MaxValue, are turned away before anything is
            // kept.
            if (!IAmTheServer || player >= ulong.MaxValue - 7)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Every frame from a real id is kept as voice before the checks below, even while
            // nothing is worn.
            voices.Heard(player, frame, now);
            if (brain.SkinOf == MimicBrain.Nobody || player == brain.SkinOf
                || voices.IsSilent(frame))
            {
                return;
            }

            NetPlayer talker = NetPlayer.Of(player);
            if (talker == null || talker.State != RunPlayerState.Up)
            {
                return;
            }

            Transform talkerHead = talker.Head != null ? talker.Head : talker.transform;
            Vector3 listenAt = transform.position + Vector3.up * 1.5f;
            // Measured from 1.5 m above its feet to the talker's head.
            float distance = (listenAt - talkerHead.position).magnitude;
            if (distance > VoiceTuning.Load().hearingDistance)
            {
                return;
            }

            // Facing means the talker's head points within tuning.facingAngle of the mimic.
            bool facing = Vector3.Angle(talkerHead.forward, listenAt - talkerHead.position) <= tuning.facingAngle;
            speech.HeardSomeone(now, distance, facing);
            lastTalker = talker;
            lastTalkerAt = now;
        }

        // The last one heard talking near it, for four seconds after.
        private bool TalkerNear(out Vector3 at)
        {
            at = default;
            // A talker counts as near for 4 seconds after the last frame heard from them.
            if (lastTalker == null || Time.realtimeSinceStartup - lastTalkerAt > 4f)
            {
                return false;
            }
            at = lastTalker.Head != null
                ? lastTalker.Head.position : lastTalker.transform.position;
            return true;
        }

        // Which way the voice it followed last was coming from, as its own
        // pitch: 0 is level, minus is up.
        private float LookPitch(NetPlayer followed)
        {
            Vector3 mouth = transform.position + Vector3.up * 1.6f;
            Vector3 target;
            if (TalkerNear(out Vector3 heard))
            {
                target = heard;
            }
            else if (followed != null)
            {
                target = followed.Head != null
                    ? followed.Head.position
                    : followed.transform.position + Vector3.up * 1.6f;
            }
            else
            {
                return 0f;
            }
            Vector3 to = target - mouth;
            // Pitch is the negative elevation angle. A head 1 m up and 2 m away gives atan2(1, 2),
            // about 26.6 degrees, told as -26.6. Level distance is at least 0.1 m, and the result
            // is held between -40 and 50.
            float level = new Vector2(to.x, to.z).magnitude;
            return Mathf.Clamp(
                -Mathf.Atan2(to.y, Mathf.Max(0.1f, level)) * Mathf.Rad2Deg, -40f, 50f);
        }

        // What the voice it is wearing has to say.
        private void Talk()
        {
            float now = Time.realtimeSinceStartup;
            // How close the nearest standing player other than the worn one is.
            float nearest = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                if (!players[i].up || players[i].id == brain.SkinOf)
                {
                    continue;
                }
                nearest = Mathf.Min(nearest, Vector3.Distance(
                    players[i].position, transform.position));
            }

            // Nothing is asked of speech while a clip is still playing; 0 means silence and 2 is
            // counted as an answer.
            int wants = now < sayingUntil ? 0 : speech.Tick(now, nearest);
            if (wants == 0)
            {
                return;
            }

            MimicVoices.Clip clip = voices.Pick(brain.SkinOf, wants == 2);
            if (clip == null)
            {
                // Nothing heard from the worn player yet: it keeps quiet for now.
                speech.NothingToSay(now);
                return;
            }

            if (wants == 2)
            {
                Answers++;
            }

            Say(clip);
            speech.Said(now, clip.Seconds, nearest);
        }

        // A copy of a named voice, said out loud now unless it is still saying
        // something.
        public void Say(ulong voiceOf)
        {
            Say(voices.Pick(voiceOf, false));
        }

        private void Say(MimicVoices.Clip clip)
        {
            float now = Time.realtimeSinceStartup;
            // A clip is never started over one still playing; sayingUntil runs for the clip's
            // length.
            if (clip == null || now < sayingUntil)
            {
                return;
            }

            sayingUntil = now + clip.Seconds;
            VoiceRelay.ServerMimicPhrase(transform.position + Vector3.up * 1.6f,
                clip.frames, clip.pauses, Index);
        }

        public bool Hopping => Time.time - hopStarted < HopSeconds;

        // The hop is shown as a lift of the worn body, up and back down over its
        // length, set only when it changes.
        private void ShowHop()
        {
            if (lookBody == null)
            {
                return;
            }

            float phase = (Time.time - hopStarted) / HopSeconds;
            // A parabola over the hop's 0.55 s that peaks at 0.42 m halfway. At a quarter through
            // the lift is 0.42 × 4 × 0.25 × 0.75 = 0.315 m, and it is 0 before and after.
            float lift = phase >= 0f && phase < 1f ? HopHeight * 4f * phase * (1f - phase) : 0f;
            Vector3 at = lookBody.transform.localPosition;
            // Written only when it differs, so an idle body is not touched every frame.
            if (!Mathf.Approximately(at.y, lift))
            {
                lookBody.transform.localPosition = new Vector3(at.x, lift, at.z);
            }
        }

        // The screech clips are made once, in the background, and kept.
        private static void StartScreeches()
        {
            if (screechClips == null && !CoopLaunch.IsDedicatedServer)
            {
                screechClips = new CreatureSounds.MadeInTheBackground(
                    "Mimic screech", ScreechSeeds, CreatureSounds.ScreechSamples);
            }
        }

        // Every machine plays the screech where it stands when the tell's count
        // goes up.
        private void PlayScreech()
        {
            // It makes the clips if none exist yet; when they do, this does nothing.
            StartScreeches();
            ScreechesHeard++;
            // Pick may find nothing while the clips are still being made, and then no screech is
            // heard.
            AudioClip clip = screechClips != null
                ? screechClips.Pick(Random.value) : null;
            if (clip == null)
            {
                return;
            }

            Subtitles.Caption("screech", OneShotAudio.Play(clip,
                transform.position + Vector3.up * 1.4f, 0.95f,
                Random.Range(0.92f, 1.06f), tuning.screechHeardDistance));
        }

        // Its true body, its own clips for a worn body, its voice and its lighter.
        private void MakeBodies()
        {
            GameObject trueSource = Resources.Load<GameObject>(TrueBodyPath);
            if (trueSource != null)
            {
                trueBody = Instantiate(trueSource, transform);
                trueBody.transform.localPosition = Vector3.zero;
                trueBody.transform.localRotation = Quaternion.identity;
                trueAnimator = trueBody.GetComponentInChildren<Animator>();
                if (trueAnimator != null)
                {
                    trueAnimator.applyRootMotion = false;
                }
            }

            // The clips only, from its controller: its mesh is not used.
            GameObject normalSource = Resources.Load<GameObject>(NormalBodyPath);
            // Only the controller is taken from the normal body.
            Animator one = normalSource != null
                ? normalSource.GetComponentInChildren<Animator>() : null;
            mimicController = one != null ? one.runtimeAnimatorController : null;
            playerController = Resources.Load<RuntimeAnimatorController>("CharacterAnimator");

            GameObject mouthObject = new GameObject("Mimic voice");
            mouthObject.transform.SetParent(transform, false);
            mouthObject.transform.localPosition = Vector3.up * 1.6f;
            mouth = mouthObject.AddComponent<VoicePlayback>();

            MakeLighter();
        }

        // The lighter off the player's prefab: only the flame and what holds it
        // are kept; its other scripts, sounds and cameras go, and nothing of it
        // casts shadows.
        private void MakeLighter()
        {
            GameObject netPlayer = Resources.Load<GameObject>("Net/NetPlayer");
            LighterFlame flame = netPlayer != null
                ? netPlayer.GetComponentInChildren<LighterFlame>(true) : null;
            if (flame == null)
            {
                return;
            }

            Transform root = flame.transform;
            LighterController controller = flame.GetComponentInParent<LighterController>(true);
            if (controller != null)
            {
                root = controller.transform;
            }

            GameObject holder = new GameObject("Mimic lighter");
            // The holder is inactive before the copy goes under it, so the copy's scripts never
            // wake before they are destroyed below.
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            // Held out in front, about where a hand is.
            holder.transform.localPosition = new Vector3(0.22f, 1.28f, 0.34f);

            GameObject copy = Object.Instantiate(root.gameObject, holder.transform);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!(behaviour is LighterFlame))
                {
                    // DestroyImmediate, so nothing but the flame script is left by the time the
                    // holder is first shown.
                    Object.DestroyImmediate(behaviour);
                }
            }

            foreach (AudioSource source in copy.GetComponentsInChildren<AudioSource>(true))
            {
                Object.DestroyImmediate(source);
            }

            foreach (Camera view in copy.GetComponentsInChildren<Camera>(true))
            {
                // A camera's whole object goes, not only the component.
                Object.DestroyImmediate(view.gameObject);
            }

            foreach (Light light in copy.GetComponentsInChildren<Light>(true))
            {
                light.shadows = LightShadows.None;
            }

            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            lighterFlame = copy.GetComponentInChildren<LighterFlame>(true);
            lighter = holder;
        }

        // Voice frames meant for this mimic go to its mouth.
        private void Spoke(int mimic, ushort sequence, byte[] frame)
        {
            if (mimic == Index && mouth != null)
            {
                mouth.Receive(sequence, frame);
            }
        }

        // A whole phrase meant for this mimic goes to its mouth.
        private void SaidPhrase(int mimic, List<byte[]> frames, List<byte> pauses)
        {
            if (mimic == Index && mouth != null)
            {
                mouth.ReceivePhrase(frames, pauses);
            }
        }

        // Stands as a player: that player's body, with the lighter for its hand.
        private void WearLook(int character)
        {
            // The old body and held thing go first, so only one worn body is ever present.
            DropLook();
            CharacterRoster roster = CharacterRoster.Load();
            PlayableCharacter picked = roster != null ? roster.Get(character) : null;
            GameObject body = picked != null ? picked.body : null;
            if (body == null)
            {
                return;
            }

            lookBody = CharacterBody.Make(transform, body);
            if (lookBody == null)
            {
                return;
            }

            lookBody.name = "Mimic wearing " + picked.displayName;
            lookAnimator = lookBody.GetComponent<Animator>();
            if (lighter != null)
            {
                lookBody.HandTarget = lighter.transform;
            }
            // A fresh body starts on the player's clips, so the next request for its own clips
            // does switch.
            ownClips = false;
        }

        private void DropLook()
        {
            if (held != null)
            {
                Destroy(held);
            }

            held = null;
            heldShown = -1;
            if (lookBody != null)
            {
                Destroy(lookBody.gameObject);
            }

            lookBody = null;
            lookAnimator = null;
            ownClips = false;
        }

        private void UseOwnClips(bool on)
        {
            // Nothing happens without a worn body or when the wanted clips are already on.
            if (lookAnimator == null || ownClips == on)
            {
                return;
            }

            RuntimeAnimatorController next = on ? mimicController : playerController;
            if (next == null)
            {
                // A missing controller leaves ownClips as it was, so the switch is tried again
                // next frame.
                return;
            }

            ownClips = on;
            lookAnimator.runtimeAnimatorController = next;
        }

        // Every machine, every frame: where it stands comes down the statement,
        // whatever the server decided the frame before.
        private void Show(float dt)
        {
            MimicNet seen = Shared.Value;
            if (!seen.active)
            {
                SetVisible(false);
                return;
            }

            if (!IAmTheServer)
            {
                // It stands where the server did, a short way behind so a
                // chunky tell never shows a jump.
                float blend = 1f - Mathf.Exp(-12f * dt);
                // More than 5 m away (25 squared) it snaps; otherwise it closes a share of the gap
                // each frame. At 60 fps, 1 - e^(-12/60) is about 0.18 of the gap per frame,
                // whatever the frame rate.
                transform.position = (seen.position - transform.position).sqrMagnitude > 25f
                    ? seen.position
                    : Vector3.Lerp(transform.position, seen.position, blend);
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.Euler(0f, seen.yaw, 0f), blend);
            }

            // The player it is standing as, for the name over its head.
            LookName = null;
            if (seen.lookCharacter >= 0)
            {
                NetPlayer worn = NetPlayer.Of(seen.lookOf);
                // When the worn player is gone, the roster name is shown, which may be null.
                LookName = worn != null ? worn.DisplayName : CharacterName(seen.lookCharacter);
            }

            // A dedicated server has no bodies, so it stops after the position and the name.
            if (CoopLaunch.IsDedicatedServer)
            {
                return;
            }

            // On the first frame the counts are taken as they stand and nothing is played, so a
            // machine that joins mid-hunt does not replay old strikes, screeches, hops or a
            // reveal.
            bool firstShow = !countersKnown;
            if (seen.lookCharacter != shownCharacter)
            {
                bool unmasking = seen.lookCharacter < 0 && shownCharacter >= 0;
                shownCharacter = seen.lookCharacter;
                if (shownCharacter >= 0)
                {
                    WearLook(shownCharacter);
                }
                else
                {
                    DropLook();
                }

                // The reveal trigger fires only on a change from worn to true form after that
                // first frame.
                if (unmasking && !firstShow && trueAnimator != null)
                {
                    trueAnimator.SetTrigger(RevealId);
                }
            }

            SetVisible(true);
            ShownPose = seen.pose;

            // Each act is told by its count, so every machine plays it once
            // without running the mind.
            bool newStrike = countersKnown && seen.strikes != seenStrikes;
            // Compared before seenScreeches is overwritten on the next line; the order matters.
            if (countersKnown && seen.screeches != seenScreeches)
            {
                PlayScreech();
            }

            seenScreeches = seen.screeches;

            // A hop starts on every machine when its count goes up.
            if (countersKnown && seen.hops != seenHops)
            {
                hopStarted = Time.time;
            }

            seenHops = seen.hops;
            ShowHop();

            bool newReveal = countersKnown && seen.reveals != seenReveals;
            if (shownCharacter >= 0)
            {
                // While standing as somebody, the mimic's own clips are worn
                // when mindless or crawling, and for the length of a strike or
                // a reveal.
                if (newStrike || newReveal)
                {
                    // The own clips stay on this long after a new strike or reveal; a reveal's
                    // time wins when both come together.
                    ownClipsUntil = Time.time + (newReveal ? 1.8333334f : 1.2f);
                }

                // Poses 1 and 2 always use the mimic's own clips; any other pose uses the player's
                // once the timer runs out.
                bool own = seen.pose == 1
                    || seen.pose == 2
                    || Time.time < ownClipsUntil;
                UseOwnClips(own);
                if (own && lookAnimator != null && lookAnimator.runtimeAnimatorController != null)
                {
                    lookAnimator.SetFloat(SpeedId, seen.speed);
                    lookAnimator.SetInteger(PoseId, seen.pose == 1
                        || seen.pose == 2 ? seen.pose : 0);
                    if (newStrike)
                    {
                        lookAnimator.SetTrigger(StrikeId);
                    }

                    if (newReveal)
                    {
                        lookAnimator.SetTrigger(RevealId);
                    }
                }
                else if (lookBody != null)
                {
                    lookBody.Crouching = seen.crouch;
                    lookBody.Pose(seen.pitch, seen.lit, false, dt);
                }

                // The hand shows what the worn player held, unless its own clips
                // are on.
                ShowHeld(own ? (byte)0 : seen.heldKind, seen.heldSub);
                // The lighter is out, and lit as told, only in the player's clips.
                bool lit = !own && seen.lit;
                // The lighter is out only in the player's clips.
                if (lighter != null && lighter.activeSelf != !own)
                {
                    lighter.SetActive(!own);
                }
                if (lighterFlame != null)
                {
                    lighterFlame.SetState(lit, false, 1f);
                }
            }
            else
            {
                if (lighter != null && lighter.activeSelf)
                {
                    lighter.SetActive(false);
                }

                if (trueAnimator != null && trueAnimator.runtimeAnimatorController != null)
                {
                    trueAnimator.SetFloat(SpeedId, seen.speed);
                    // The true body knows only poses 0 and 2, so pose 1 shows as 0.
                    trueAnimator.SetInteger(PoseId, seen.pose >= 2
                        ? 2 : 0);
                    trueAnimator.SetBool(HuntId, seen.hunting);
                    if (newStrike)
                    {
                        trueAnimator.SetTrigger(StrikeId);
                    }
                }
            }

            // The counts are stored only after every comparison above has used the old ones.
            countersKnown = true;
            seenStrikes = seen.strikes;
            seenCopies = seen.copies;
            seenReveals = seen.reveals;
            seenTrueReveals = seen.trueReveals;

            Growl(seen);
        }

        // What it is holding right now, if anything.
        public GameObject HeldLook => held;

        // Made again only when the kind or its sub changes.
        private void ShowHeld(byte kind, int sub)
        {
            if (kind == heldShown && sub == heldSubShown)
            {
                return;
            }

            if (held != null)
            {
                Destroy(held);
            }
            held = null;
            heldShown = kind;
            heldSubShown = sub;
            // The shown kind is stored before this return, so an empty hand is not rebuilt every
            // frame.
            if (kind == (byte)ThingKind.None || lookBody == null)
            {
                return;
            }

            held = MakeHeld(lookBody, (ThingKind)kind, sub);
        }

        public static GameObject MakeHeld(CharacterBody body, ThingKind kind, int sub)
        {
            Transform hand = body != null ? body.Grip(true) : null;
            if (hand == null || kind == ThingKind.None)
            {
                return null;
            }

            GameObject thing = ThingLooks.MakeForBody(new BagThing(kind, sub, 1f), false, hand);
            // Nothing held casts shadows.
            foreach (Renderer one in thing.GetComponentsInChildren<Renderer>(true))
            {
                one.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return thing;
        }

        // Shows the true body or the worn one, and hides the lighter when
        // nothing is worn.
        private void SetVisible(bool on)
        {
            bool worn = on && shownCharacter >= 0;
            // The true body shows only when visible and nothing is worn.
            if (trueBody != null && trueBody.activeSelf != (on && !worn))
            {
                trueBody.SetActive(on && !worn);
            }

            if (lookBody != null && lookBody.gameObject.activeSelf != worn)
            {
                lookBody.gameObject.SetActive(worn);
            }

            if (!worn && lighter != null && lighter.activeSelf)
            {
                lighter.SetActive(false);
            }
        }

        // The display name of a roster character, for when the worn player is
        // not to be found.
        private static string CharacterName(int character)
        {
            CharacterRoster roster = CharacterRoster.Load();
            PlayableCharacter picked = roster != null ? roster.Get(character) : null;
            return picked != null ? picked.displayName : null;
        }

        // While it stands as somebody, a dog within fifteen metres growls at it
        // every few seconds.
        private void Growl(MimicNet net)
        {
            if (net.lookCharacter < 0 || Time.time < nextGrowl)
            {
                return;
            }

            // With no dog known it searches at most once a second; once found, the dog is kept.
            if (dogSeen == null && Time.time >= nextDogLook)
            {
                nextDogLook = Time.time + 1f;
                dogSeen = Object.FindAnyObjectByType<VDog>();
            }

            VDog dog = dogSeen;
            if (dog == null || Vector3.Distance(dog.transform.position, transform.position) > 15f)
            {
                return;
            }

            // Growls come at most every 3.5 s while a dog is within 15 m.
            nextGrowl = Time.time + 3.5f;
            Growls++;

            AudioClip clip = sounds != null
                ? Husk.Audio.SoundLibrary.Pick(sounds.growls)
                : null;

            if (clip != null)
            {
                Subtitles.Caption("dog-growl", OneShotAudio.Play(clip,
                    dog.transform.position + Vector3.up * 0.6f,
                    0.7f, 1.7f, 18f));
            }
        }

        // Players made up by tests, judged by the brain as if they were real.
        public static readonly List<MimicPlayer> TestPlayers = new List<MimicPlayer>();
    }
}
