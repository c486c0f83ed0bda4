using System.Collections.Generic;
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
    /// The Fence Rail Dog. It lurks out of sight, rises and stares when it is seen, hides,
    /// and sometimes runs at you. Best to think of it as a tension peak that can occasionally
    /// kill you.
    ///
    /// ONE watcher, not four. The dog picks somebody and keeps them while it is busy with them.
    /// Only that watcher loses sanity when it stares.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public partial class FenceRailDog : MonoBehaviour
    {
        public static FenceRailDog Instance { get; private set; }

        /// <summary>
        /// Reads Lurking before Awake has made the brain.
        /// </summary>
        public DogState State => brain == null ? DogState.Lurking : ShownState;
        public FenceRailDogBrain Brain => brain;
        public FenceRailDogTuning Tuning => tuning;
        public bool SeenNow { get; private set; }

        public static readonly Vector3 HomeSpot = new Vector3(44f, -0.3f, 46f);

        FenceRailDogTuning tuning;
        FenceRailDogBrain brain;
        NavMeshAgent agent;

        Transform pose, eyeLeft, eyeRight;
        Material eyeMaterial, eyePlain;
        Renderer[] eyeRenderers;
        Animator animator;
        Renderer riggedEyes;
        Transform headBone;
        MaterialPropertyBlock eyeBlock;
        float nextReposition;
        float upright;

        static readonly int PoseId = Animator.StringToHash("Pose");
        static readonly int SpeedId = Animator.StringToHash("Speed");
        static readonly int GlowId = Shader.PropertyToID("_Glow");
        /// <summary>
        /// A value no state is meant to have, so the first pose call always sees a change and sets
        /// the eyes.
        /// </summary>
        DogState shownState = (DogState)(-1);

        // ------------------------------------------------------------ spawning ----

        /// <summary>
        /// Made by the scene's name rather than by a component in it: the dog lives only in
        /// the Mansion scene.
        /// </summary>
        static bool hooked;

        /// <summary>
        /// Statics can outlive a play session when domain reload is off. This clears them before
        /// any scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; hooked = false; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            // Unsubscribing first means the handler is never registered twice.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // The first scene has already loaded by this point, so its sceneLoaded event has been
            // missed and it is checked directly.
            MaybeMake(SceneManager.GetActiveScene());
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => MaybeMake(scene);

        static void MaybeMake(Scene scene)
        {
            if (scene.name != "Mansion") return;
            if (Instance != null) return;

            // A roster left over from an earlier load would be read as watchers of this one.
            TestWatchers.Clear();

            // With no mesh within 6 m of HomeSpot, no dog is made for this load. A later Mansion
            // load tries again.
            if (!NavMesh.SamplePosition(HomeSpot, out var hit, 6f, NavMesh.AllAreas)) return;

            var go = new GameObject("Fence Rail Dog");
            // A new GameObject goes into the active scene, so it is moved to make it unload with
            // the Mansion.
            SceneManager.MoveGameObjectToScene(go, scene);
            go.transform.position = hit.position;
            go.AddComponent<FenceRailDog>();
        }

        // ------------------------------------------------------- watchers ----

        /// <summary>The dog's eyes and feet, as the dog has them for this moment.</summary>
        public struct Watcher
        {
            public ulong id;
            public Vector3 feet;
            public Vector3 eye;
            public Vector3 look;
            public bool sees;
            public bool lit;            // in the watcher's torch beam
            public bool canBeTarget;
            public PlayerController local;
        }

        /// <summary>Set by tests, which have no server and no players.</summary>
        public static readonly List<Watcher> TestWatchers = new List<Watcher>();

        readonly List<Watcher> watchers = new List<Watcher>();
        /// <summary>
        /// ulong.MaxValue means no target. In singleplayer the one watcher has id 0.
        /// </summary>
        ulong targetId = ulong.MaxValue;
        Watcher target;

        /// <summary>
        /// Where the flashlight beam is checked. Not the chest.
        ///
        /// A line aimed at one low point passes under a dog crouching two metres away. Three
        /// points catch the nose, the body, and whichever of them the cone reaches first.
        /// </summary>
        static readonly float[] BeamHeights = { 0.5f, 0.9f, 1.4f };

        // ------------------------------------------------------- lifecycle ----

        private void Awake()
        {
            Instance = this;
            tuning = FenceRailDogTuning.Load();
            brain = new FenceRailDogBrain(tuning);

            agent = GetComponent<NavMeshAgent>();
            agent.radius = 0.3f;
            agent.height = 1.1f;
            agent.acceleration = 30f;
            agent.angularSpeed = 540f;
            agent.speed = tuning.lurkSpeed;
            agent.stoppingDistance = 0.5f;
            agent.autoBraking = true;

            if (!UseRiggedBody()) BuildStandInBody();

            // Paws on the grass.
            var steps = gameObject.AddComponent<Husk.Audio.CreatureSteps>();
            steps.creature = "FenceRailDog";
            steps.strideAtWalk = 0.65f;
            steps.stridePerSpeed = 0.1f;
            steps.volume = 0.5f;
            steps.maxDistance = 18f;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            using (FrameSpikeLog.Timed("FenceRailDog.Update")) UpdateTimed();
        }

        /// <summary>Who it is chasing right now, for the debug overlay.</summary>
        public ulong TargetId => targetId;

        /// <summary>An online session whose run object is spawned.</summary>
        static bool Online => GameManager.Online && CoopRun.Instance != null && CoopRun.Instance.IsSpawned;

        /// <summary>Whether this machine is the one whose brain drives the dog.</summary>
        static bool IAmTheServer => CoopNetwork.Instance != null && CoopNetwork.Instance.IsServer;

        void UpdateTimed()
        {
            if (GameManager.Online)
            {
                // isStopped may only be set on an enabled agent placed on a NavMesh. On a client
                // after FollowServer has disabled the agent, this check also skips it.
                if (!Online) { if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true; return; }

                // Clients draw the server's dog rather than thinking for themselves.
                if (!IAmTheServer) { FollowServer(); return; }

                // The dog has nothing to read until everybody is in.
                if (GameManager.WaitingForEveryone) return;

                WatchersOnline();
            }
            else
            {
                if (!GameManager.IsPlaying) { if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true; return; }

                WatcherAlone();
            }

            Think();
            if (GameManager.Online) TellTheOthers();
        }

        /// <summary>Singleplayer: the one player, with the light the game has actually been using.</summary>
        void WatcherAlone()
        {
            watchers.Clear();
            PlayerController player = LocalPlayer.Controller;
            if (player == null) return;
            // A player near the house is not a watcher at all, so with nobody else the dog goes
            // home.
            if (HouseZone.IsNear(player.transform.position)) return;

            var cam = player.GetComponentInChildren<Camera>();
            watchers.Add(new Watcher
            {
                id = 0,
                feet = player.transform.position,
                local = player,
                canBeTarget = CanGoFor(player.transform.position),
                eye = cam != null ? cam.transform.position : player.transform.position + Vector3.up * 1.6f,
                look = cam != null ? cam.transform.forward : player.transform.forward,
                sees = cam != null && CanBeSeenBy(cam),
                lit = InMyBeam(player),
            });
        }

        /// <summary>
        /// Online: each player's own eye, and whether the torch they are actually holding is
        /// lit and on the dog.
        /// </summary>
        void WatchersOnline()
        {
            watchers.Clear();
            ThingTuning tt = ThingTuning.Load();
            foreach (NetPlayer np in NetPlayer.All)
            {
                if (!np.IsSpawned || np.State != RunPlayerState.Up) continue;
                if (HouseZone.IsNear(np.transform.position)) continue;

                // The head, not the feet.
                Transform head = np.Head != null ? np.Head : np.transform;

                // The beam counts only for a lit flashlight in hand. Its cone is the wider of the
                // item's beam and the tuning's flashlightCone.
                bool lit = np.HeldKind == ThingKind.Flashlight && np.HeldLit
                    && BeamOnDog(head.position, head.forward,
                        tt.beamRange, Mathf.Max(tt.beamAngle, tuning.flashlightCone));

                watchers.Add(new Watcher
                {
                    id = np.OwnerClientId,
                    feet = np.transform.position,
                    eye = head.position,
                    look = head.forward,
                    canBeTarget = CanGoFor(np.transform.position),
                    sees = SeenFrom(head.position, head.forward, np.ViewFieldOfView, np.ViewAspect),
                    lit = lit,
                });
            }

            // Test entries come after the real players and keep every field as the test set it.
            foreach (Watcher w in TestWatchers) watchers.Add(w);
        }

        void Think()
        {
            bool hasTarget = PickTarget();

            if (!hasTarget)
            {
                // With no target, any encounter in progress is abandoned and the dog walks home.
                if (brain.State != DogState.Lurking) brain.Reset();
                GoTo(HomeSpot, tuning.lurkSpeed);
                SeenNow = false;
                LitNow = false;
                ShowPose();
                return;
            }

            SeenNow = target.sees;
            LitNow = false;
            // Any watcher's torch counts, not only the target's.
            foreach (Watcher w in watchers) LitNow |= w.lit;

            // pathPending is checked first because remainingDistance is not yet valid while a path
            // is being computed. The threshold is never below 1.2 m: with stoppingDistance 0.5 it
            // is max(1.2, 0.9) = 1.2.
            bool atSpot = !agent.pathPending
                && agent.remainingDistance <= Mathf.Max(1.2f, agent.stoppingDistance + 0.4f);

            DogState before = brain.State;
            brain.Tick(Time.deltaTime, SeenNow, atSpot, Hunt.IsOn, LitNow);

            // Sanity is taken only from the target, never from the other watchers.
            if (brain.SanityHitNow) LoseSanity(target, brain.SanityLossNow);

            // Entry actions run only on a state change and after Tick, so they see the new state
            // and the current target.
            if (brain.State != before) OnEnter(brain.State);

            // Runs every tick so chargedFrom keeps following the dog.
            HitDuringTheHunt();

            switch (brain.State)
            {
                case DogState.Lurking:
                    // It wanders. A stationary dot read as a tree at the edge of a dim frame.
                    // While keeping away from a torch it wanders beyond the beam's reach.
                    if (Time.time >= nextReposition)
                    {
                        // Reposition at most once every repositionSeconds while lurking.
                        nextReposition = Time.time + tuning.repositionSeconds;
                        GoTo(HiddenSpotNear(target,
                                brain.KeepingAway ? tuning.flashlightFleeDistance : tuning.lurkDistance),
                            tuning.lurkSpeed);
                    }
                    break;

                case DogState.Rising:
                case DogState.Staring:
                case DogState.Dropping:
                    agent.isStopped = true;
                    // Turns off agent steering so the manual turn in Face is not overwritten. GoTo
                    // turns it back on.
                    agent.updateRotation = false;
                    Face(target.feet, 720f);
                    break;
            }

            ShowPose();
        }

        /// <summary>Somebody sitting in the plane is not there, even if a camera is pointed at them.</summary>
        static bool SittingInThePlane(ulong id)
            => GameManager.Online && GameManager.Instance != null && GameManager.Instance.Plane.IsAboard(id);

        /// <summary>
        /// One watcher, and sticky. While it is busy with somebody it keeps them, because changing
        /// its mind every time the others blink is a dog that jitters.
        /// </summary>
        bool PickTarget()
        {
            Watcher? keep = null, firstSeer = null, closest = null;
            float nearest = float.MaxValue;
            foreach (Watcher w in watchers)
            {
                if (!w.canBeTarget || SittingInThePlane(w.id) || SafeSeat.IsSafe(w.id)) continue;
                if (w.id == targetId) keep = w;
                // Only the first watcher who sees it is kept.
                if (w.sees && firstSeer == null) firstSeer = w;
                float d = (w.feet - transform.position).sqrMagnitude;
                if (d < nearest) { nearest = d; closest = w; }
            }

            // The watcher it was busy with is gone; start over rather than carry their state
            // to somebody else.
            if (brain.State != DogState.Lurking && keep == null && targetId != ulong.MaxValue) brain.Reset();

            Watcher? pick;
            // Priority: while busy, keep the same watcher. During the hunt, take the nearest
            // eligible one. Otherwise take the first one that sees it in list order, then the
            // previous target, then the nearest.
            if (brain.State != DogState.Lurking && keep != null) pick = keep;
            else if (Hunt.IsOn) pick = closest;
            else pick = firstSeer ?? keep ?? closest;

            // No target is recorded as ulong.MaxValue, which the reset check above relies on.
            if (pick == null) { targetId = ulong.MaxValue; return false; }
            target = pick.Value;
            targetId = target.id;
            return true;
        }

        void LoseSanity(Watcher who, float amount)
        {
            // A safe seat protects from sanity loss even if the dog picked this player earlier in
            // the same tick.
            if (SafeSeat.IsSafe(who.id)) return;
            if (who.local != null)
            {
                var san = who.local.GetComponent<PlayerSanity>();
                if (san != null) san.Lose(amount);
            }
            else if (Online)
            {
                CoopRun.Instance.ServerDogSanity(who.id, amount);
            }
        }

        // ----------------------------------------------------------- the hunt ----

        /// <summary>Strikes it landed while the hunt was on, for the overlay and its test.</summary>
        public int Hits { get; private set; }

        /// <summary>One strike per charge. Reset on entering a new charge.</summary>
        bool hitThisCharge;

        /// <summary>
        /// Where the dog was on the previous tick. The hit is measured along the path between
        /// the two ticks rather than at the newest position alone, so a fast run cannot pass
        /// over a player between two samples without touching them.
        /// </summary>
        Vector3 chargedFrom;
        bool hadChargedFrom;

        void HitDuringTheHunt()
        {
            Vector3 wasAt = chargedFrom;
            bool hadWasAt = hadChargedFrom;
            // Save the previous tick's spot before overwriting it. hadChargedFrom is true only
            // when this tick is a charge, so the first tick of a charge has no start point and is
            // measured as a single point at the current position.
            chargedFrom = transform.position;
            hadChargedFrom = brain.State == DogState.Charging;
            // The position is recorded on every tick, even outside a charge or the hunt, so it is
            // current when a charge begins.
            if (brain.State != DogState.Charging || hitThisCharge || !Hunt.IsOn) return;
            if (!hadWasAt) wasAt = transform.position;

            Vector3 from = wasAt, to = transform.position, feet = target.feet;

            // Same floor different heights is not a hit.
            if (Mathf.Abs(feet.y - to.y) > 1.5f) return;
            // The rest of the test is flat, in XZ only.
            from.y = to.y = feet.y = 0f;

            // Closest point on the whole journey, counting each end of it as a point of its own.
            Vector3 run = to - from;
            // Projects the feet onto the run and clamps to its ends. For example, from (0,0,0) to
            // (4,0,0) with feet at (2,0,1) gives t = 0.5, closest point (2,0,0) and distance 1. A
            // run shorter than 1 cm uses t = 1, which is the current position.
            float t = run.sqrMagnitude > 0.0001f
                ? Mathf.Clamp01(Vector3.Dot(feet - from, run) / run.sqrMagnitude)
                : 1f;
            if (Vector3.Distance(feet, from + run * t) > tuning.huntHitDistance) return;

            // The strike is spent before the damage is dispatched. A target with no PlayerHealth,
            // or an offline non-local one, still uses up this charge's strike but does not count
            // in Hits.
            hitThisCharge = true;
            if (target.local != null)
            {
                // The local player: damaged directly.
                if (target.local.GetComponent<PlayerHealth>() == null) return;
                target.local.GetComponent<PlayerHealth>().Damage(tuning.huntHitDamage, DeathCause.Dog);
            }
            else if (Online)
            {
                // Nobody's PlayerHealth on this machine to damage; the server applies it.
                CoopRun.Instance.ServerDamage(target.id, tuning.huntHitDamage, DeathCause.Dog);
            }
            else return;
            Hits++;
        }

        void OnEnter(DogState state)
        {
            // Cleared before the new run's destination is set, so each charge can land one strike.
            if (state == DogState.Charging) hitThisCharge = false;
            FrameSpikeLog.Mark($"the Fence Rail Dog: {state}");
            OnEnterInner(state);
        }

        void OnEnterInner(DogState state)
        {
            switch (state)
            {
                case DogState.Charging:
                    {
                        Vector3 toFeet = target.feet - transform.position;
                        toFeet.y = 0f;
                        // When the dog stands within 10 cm of the feet there is no direction to
                        // them, so it runs along its own facing.
                        Vector3 toward = toFeet.sqrMagnitude > 0.01f ? toFeet.normalized : transform.forward;

                        // Past the player and on out, a little to one side. During the hunt the
                        // run goes straight over their feet.
                        Vector3 along = Vector3.Cross(Vector3.up, toward) * (Random.value < 0.5f ? -1f : 1f);
                        Vector3 spot = target.feet + toward * tuning.runPastDistance
                            + along * (Hunt.IsOn ? 0f : tuning.passBySide);

                        // Never a run into the house. The run still goes over their feet.
                        if (HouseZone.IsNear(spot)) spot = target.feet;

                        // No mesh near the end point: pull it back toward the player in steps.
                        // Clamped at zero so the last step lands on the player's feet.
                        float step = 0.66f;
                        // Tries the end point at full distance, then 0.66, 0.33 and about 0 of
                        // runPastDistance beyond the feet. The loop stops once step falls below
                        // zero. If no try finds mesh, the last spot is kept and GoTo may leave the
                        // old destination in place.
                        while (step >= 0f && !NavMesh.SamplePosition(spot, out _, 4f, NavMesh.AllAreas))
                        {
                            spot = target.feet + toward * tuning.runPastDistance * Mathf.Max(0f, step);
                            step -= 0.33f;
                        }

                        // Stop the run where a wall cuts the line from the player to the end point.
                        if (NavMesh.SamplePosition(target.feet, out var fromPlayer, 1.5f, NavMesh.AllAreas)
                            && NavMesh.Raycast(fromPlayer.position, spot, out var walled, NavMesh.AllAreas))
                            spot = walled.position;
                        GoTo(spot, Hunt.IsOn ? tuning.huntSprintSpeed : tuning.sprintSpeed);
                        break;
                    }

                case DogState.Hiding:
                    if (brain.Fled)
                        GoTo(HiddenSpotNear(target, tuning.flashlightFleeDistance), tuning.sprintSpeed);
                    else
                        GoTo(HiddenSpotNear(target, tuning.hideDistance),
                            brain.WillCharge ? tuning.sprintSpeed : tuning.lurkSpeed * 1.8f);
                    break;

                case DogState.Lurking:
                    // Zero so the first Lurking tick picks a spot at once, without waiting out
                    // repositionSeconds.
                    nextReposition = 0f;
                    break;
            }
        }

        float nextTell;

        /// <summary>
        /// Everybody else's machine draws the same dog, from the host's reading, at 20 Hz.
        /// </summary>
        void TellTheOthers()
        {
            // Unscaled time, so a change of timeScale does not alter the 0.05 s send interval.
            if (Time.unscaledTime < nextTell) return;
            nextTell = Time.unscaledTime + 1f / 20f;

            Vector3 v = agent.velocity; v.y = 0f;
            CoopRun.Instance.ServerSetDog(new DogNet
            {
                active = true,
                position = transform.position,
                yaw = transform.eulerAngles.y,
                state = (byte)brain.State,
                speed = agent.isStopped ? 0f : v.magnitude,
                willCharge = brain.WillCharge,
            });
        }

        /// <summary>A client has no agent moving this body; it is handed a position per tick.</summary>
        bool following;

        // A client has no NavMeshAgent driving Pose/Speed, so the pose must read what
        // the server broadcast rather than `brain`/`agent`.
        DogState followedState;
        bool followedWillCharge;
        float followedSpeed;

        void FollowServer()
        {
            DogNet now = CoopRun.Instance.Dog.Value;

            // Before the host has sent a live dog, the client keeps its current pose and position.
            if (!now.active) return;

            // On the first packet the agent is switched off so it cannot fight the handed-in
            // positions. The body snaps into place instead of gliding from its spawn point.
            if (!following)
            {
                following = true;
                agent.enabled = false;
                transform.position = now.position;
            }

            // Smoothing that does not depend on frame rate. At 60 fps, mix is about 1 - e^-0.2 ≈
            // 0.18. About 63% of the gap closes in 1/12 s, whatever the frame rate.
            float mix = 1f - Mathf.Exp(-12f * Time.deltaTime);
            transform.position = Vector3.Lerp(transform.position, now.position, mix);
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, now.yaw, 0f), mix);
            followedState = (DogState)now.state;
            followedWillCharge = now.willCharge;
            followedSpeed = now.speed;
            ShowPose();
        }

        /// <summary>The dog as everybody's eyes should be shown it, wherever the brain lives.</summary>
        DogState ShownState => following ? followedState : brain.State;
        bool ShownWillCharge => following ? followedWillCharge : brain.WillCharge;
        float ShownSpeed
        {
            get
            {
                if (following) return followedSpeed;
                Vector3 v = agent.velocity; v.y = 0f;
                return agent.isStopped ? 0f : v.magnitude;
            }
        }

        // ------------------------------------------------------- movement ----

        void GoTo(Vector3 where, float speed)
        {
            // Speed and isStopped change even when no mesh lies within 4 m of the goal. The old
            // destination is then kept.
            agent.speed = speed;
            agent.isStopped = false;
            agent.updateRotation = true;
            if (NavMesh.SamplePosition(where, out var hit, 4f, NavMesh.AllAreas))
                agent.SetDestination(hit.position);
        }

        void Face(Vector3 target, float degreesPerSecond)
        {
            Vector3 d = target - transform.position;
            d.y = 0f;
            // Within 10 cm there is no usable direction for LookRotation, so the facing is left
            // alone.
            if (d.sqrMagnitude <= 0.01f) return;
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.LookRotation(d), degreesPerSecond * Time.deltaTime);
        }

        // -------------------------------------------------------- the eye ----

        // The view used when a caller has no camera of its own to hand.
        public const float FieldOfViewDegrees = 70f;
        public const float ScreenAspect = 1.7777778f;

        /// <summary>
        /// Whether the dog is on screen and in clear sight for an eye looking along `look`
        /// through the given view, head or body.
        /// </summary>
        public bool SeenFrom(Vector3 eye, Vector3 look)
            => SeenFrom(eye, look, FieldOfViewDegrees, ScreenAspect);

        public bool SeenFrom(Vector3 eye, Vector3 look, float fieldOfView, float aspect)
        {
            // A zero look direction has no view, so the dog is unseen.
            if (look.sqrMagnitude < 0.0001f) return false;

            // Clamped so a bad camera value cannot make the view tiny or wrap past 180 degrees.
            fieldOfView = Mathf.Clamp(fieldOfView, 20f, 140f);
            aspect = Mathf.Clamp(aspect, 0.5f, 4f);

            Quaternion inverse = Quaternion.Inverse(Quaternion.LookRotation(look));
            // Half extents of the view at unit depth. At 70 degrees tan(35°) ≈ 0.70, and at 16:9
            // the half width is ≈ 1.245. A point with x/z = 1.245 lands exactly at the right edge,
            // x = 1.
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * aspect;
            float margin = tuning.screenMargin;

            // The head first, then the body.
            seenPoints[0] = HeadPoint;
            seenPoints[1] = transform.position + Vector3.up * 0.8f;

            foreach (Vector3 world in seenPoints)
            {
                Vector3 p = inverse * (world - eye);
                // Points behind the eye, within 5 cm of it, or past sightDistance are skipped.
                if (p.z <= 0.05f || p.z > tuning.sightDistance) continue;

                float x = 0.5f + (p.x / p.z) / (2f * halfWidth);
                float y = 0.5f + (p.y / p.z) / (2f * halfHeight);
                // The margin keeps a point barely on the edge of the screen from counting as seen.
                if (x < margin || x > 1f - margin || y < margin || y > 1f - margin) continue;

                if (ClearLine(eye, world)) return true;
            }

            return false;
        }

        /// <summary>
        /// Reused on every call so sight checks allocate nothing.
        /// </summary>
        readonly Vector3[] seenPoints = new Vector3[2];

        Vector3 HeadPoint
            => headBone != null ? headBone.position
             : eyeLeft  != null ? (eyeLeft.position + eyeRight.position) * 0.5f
             : transform.position + Vector3.up * 1f;

        /// <summary>Through the player's camera specifically.</summary>
        public bool CanBeSeenBy(Camera eyes)
        {
            Vector3 head = headBone != null ? headBone.position
                : eyeLeft != null ? (eyeLeft.position + eyeRight.position) * 0.5f
                : transform.position + Vector3.up * 1f;
            Vector3 body = transform.position + Vector3.up * 0.8f;

            foreach (Vector3 point in new[] { head, body })
            {
                Vector3 screen = eyes.WorldToViewportPoint(point);
                float margin = tuning.screenMargin;
                if (screen.z <= 0f || screen.z > tuning.sightDistance) continue;
                if (screen.x < margin || screen.x > 1f - margin) continue;
                if (screen.y < margin || screen.y > 1f - margin) continue;
                if (!ClearLine(eyes.transform.position, point)) continue;
                return true;
            }
            return false;
        }

        /// <summary>True while a watcher's torch is on it this very moment. Read by the overlay.</summary>
        public bool LitNow { get; private set; }

        bool InMyBeam(PlayerController player)
        {
            var hands = player.GetComponent<PlayerHands>();
            Light beam = hands != null ? hands.Beam : null;
            if (beam == null) return false;
            return BeamOnDog(beam.transform.position, beam.transform.forward,
                beam.range, Mathf.Max(beam.spotAngle, tuning.flashlightCone));
        }

        /// <summary>Any of the beam height checks.</summary>
        bool BeamOnDog(Vector3 from, Vector3 forward, float range, float coneDegrees)
        {
            foreach (float height in BeamHeights)
                if (BeamOn(from, forward, range, coneDegrees, transform.position + Vector3.up * height))
                    return true;
            return false;
        }

        /// <summary>
        /// Whether the feet stand in moonlight, when the tuning asks for that at all.
        /// </summary>
        bool Moonlit(Vector3 feet)
            => !tuning.onlyMoonlit
               || MoonCover.InMoonlight(feet, tuning.denseForestShade);

        /// <summary>
        /// Somebody the dog can go for: in moonlight, and either on the farm or during the hunt.
        /// </summary>
        bool CanGoFor(Vector3 feet)
            => Moonlit(feet) && (Hunt.IsOn || OnTheFarm(feet));

        /// <summary>Whether the feet stand on the farm's own ground.</summary>
        static bool OnTheFarm(Vector3 feet)
            => Husk.Audio.ZoneSoundMap.FarmGround.Contains(new Vector2(feet.x, feet.z));

        /// <summary>
        /// A cone from the torch head with a clear line at the end of it. Static because the dog is
        /// not the only thing with a rule for this.
        /// </summary>
        public static bool BeamOn(Vector3 from, Vector3 forward, float range, float coneDegrees, Vector3 point)
        {
            Vector3 d = point - from;
            // Also rejects a point sitting on the torch itself, which has no direction.
            if (d.sqrMagnitude > range * range || d.sqrMagnitude < 0.0001f) return false;
            // coneDegrees is the full cone width, so the test is against half of it.
            if (Vector3.Angle(forward, d) > coneDegrees * 0.5f) return false;
            return ClearLine(from, point);
        }

        /// <summary>
        /// Shared buffer. Only the first 16 hits along a line are examined.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[16];

        static bool ClearLine(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            // All layers are tested and triggers are ignored. Only colliders belonging to a player
            // do not block.
            int n = Physics.RaycastNonAlloc(from, d.normalized, hits, d.magnitude, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (hits[i].collider.GetComponentInParent<PlayerController>() == null) return false;
            return true;
        }

        Vector3 HiddenSpotNear(Watcher who, float distance)
        {
            using (FrameSpikeLog.Timed("dog: looking for a hiding place"))
                return HiddenSpotNearSlow(who.feet, who.eye, who.look, distance);
        }

        Vector3 HiddenSpotNearSlow(Vector3 player, Vector3 eye, Vector3 look, float distance)
        {
            // If none of the 16 samples reach the mesh or keep clear of the house, the dog heads
            // home.
            Vector3 best = HomeSpot;
            float bestScore = float.MinValue;

            // Flattened so looking up or down does not change the facing score. Looking straight
            // down leaves no facing term at all.
            look.y = 0f; look.Normalize();

            for (int i = 0; i < 16; i++)
            {
                float ang = Random.Range(0f, Mathf.PI * 2f);
                // For a distance of 10 m, samples fall between 7.5 and 12.5 m from the player. The
                // lower bound is raised to minLurkDistance when that is larger.
                float d = Random.Range(Mathf.Max(tuning.minLurkDistance, distance * 0.75f), distance * 1.25f);
                Vector3 p = player + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * d;

                if (!NavMesh.SamplePosition(p, out var hit, 3f, NavMesh.AllAreas)) continue;
                if (HouseZone.IsNear(hit.position)) continue;

                float score = 0f;
                // Cover (+10) outweighs facing (at most ±3). A spot about 12 m from the dog's
                // current position is mildly preferred: one 22 m away loses 0.2.
                if (!ClearLine(eye, hit.position + Vector3.up * 0.9f)) score += 10f;      // behind cover
                Vector3 toHide = (hit.position - player); toHide.y = 0f;
                score += -Vector3.Dot(toHide.normalized, look) * 3f;                      // keep the eyes off it
                score -= Mathf.Abs((hit.position - transform.position).magnitude - 12f) * 0.02f;

                if (score > bestScore) { bestScore = score; best = hit.position; }
            }
            return best;
        }

        // ------------------------------------------------------ the body ----

        /// <summary>
        /// If the imported art is in the project, use it. The procedural parts are the stand-in.
        /// True when a hand-made body was used.
        /// </summary>
        bool UseRiggedBody()
        {
            // Resources rather than an asset reference, because the dog is made in code and
            // has no scene wiring to hold one.
            GameObject prefab = Resources.Load<GameObject>("Creatures/FenceRailDogBody");
            if (prefab == null) return false;

            GameObject body = Instantiate(prefab, transform);
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            animator = body.GetComponentInChildren<Animator>();

            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
                if (r.name == "FenceRailDog_Eyes") riggedEyes = r;

            // Found by name.
            foreach (Transform t in body.GetComponentsInChildren<Transform>(true))
                if (t.name == "Head") headBone = t;

            eyeBlock = new MaterialPropertyBlock();
            return animator != null;
        }

        void ShowRiggedPose()
        {
            DogState s = ShownState;
            // Animator poses: 1 standing up, 2 running or about to charge, 0 otherwise.
            int pose = s == DogState.Rising || s == DogState.Staring ? 1
                     : s == DogState.Charging || (s == DogState.Hiding && ShownWillCharge) ? 2
                     : 0;

            animator.SetInteger(PoseId, pose);
            animator.SetFloat(SpeedId, ShownSpeed);

            // The eyes glow only while it stares, set once when the state changes.
            if (riggedEyes != null && shownState != s)
            {
                shownState = s;
                riggedEyes.GetPropertyBlock(eyeBlock);
                eyeBlock.SetFloat(GlowId, s == DogState.Staring ? 5f : 0f);
                riggedEyes.SetPropertyBlock(eyeBlock);
            }
        }

        void BuildStandInBody()
        {
            Material fur = Resources.Load<Material>("Creatures/FenceRailDog_Fur");
            eyePlain = Resources.Load<Material>("Creatures/FenceRailDog_Eye");
            eyeMaterial = Resources.Load<Material>("Creatures/FenceRailDog_EyeGlow");
            // Fallbacks when the materials are not in the project.
            if (fur == null) fur = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            if (eyePlain == null) eyePlain = fur;
            if (eyeMaterial == null) eyeMaterial = eyePlain;
            pose = new GameObject("Pose (hind hips)").transform;
            pose.SetParent(transform, false);

            // The hind hips are the rotating part, so rising tips the whole body up around them.
            pose.localPosition = new Vector3(0f, 0.85f, -0.55f);

            Part(PrimitiveType.Capsule, pose, new Vector3(0f, 0.05f, 0.6f), new Vector3(0.42f, 0.62f, 0.42f), new Vector3(90f, 0f, 0f), fur);
            Part(PrimitiveType.Capsule, pose, new Vector3(0f, 0.35f, 1.25f), new Vector3(0.18f, 0.32f, 0.18f), new Vector3(50f, 0f, 0f), fur);
            var head = Part(PrimitiveType.Cube, pose, new Vector3(0f, 0.55f, 1.55f), new Vector3(0.16f, 0.18f, 0.45f), Vector3.zero, fur);
            eyeLeft = Part(PrimitiveType.Sphere, pose, new Vector3(0.09f, 0.6f, 1.4f), Vector3.one * 0.06f, Vector3.zero, eyePlain);
            eyeRight = Part(PrimitiveType.Sphere, pose, new Vector3(-0.09f, 0.6f, 1.4f), Vector3.one * 0.06f, Vector3.zero, eyePlain);

            // Cached, because ShowPose runs every frame.
            eyeRenderers = new Renderer[] { eyeLeft.GetComponent<Renderer>(), eyeRight.GetComponent<Renderer>() };

            (float x, float z)[] legs = { (0.16f, 1.1f), (-0.16f, 1.1f), (0.16f, 0.05f), (-0.16f, 0.05f) };
            foreach (var (x, z) in legs)
                Part(PrimitiveType.Cube, pose,
                    new Vector3(x, -0.45f, z), new Vector3(0.07f, 0.85f, 0.07f), Vector3.zero, fur);

            head.name = "Head";
        }

        /// <summary>One primitive part, parented, its collider stripped, its material fixed.</summary>
        static Transform Part(PrimitiveType shape, Transform parent, Vector3 at, Vector3 size, Vector3 euler, Material material)
        {
            var p = GameObject.CreatePrimitive(shape);
            // The parts must carry no collider, because ClearLine treats any non-player collider
            // as cover. A collider on the dog would block every sight and beam line aimed at the
            // dog itself.
            Destroy(p.GetComponent<Collider>());
            p.transform.SetParent(parent, false);
            p.transform.localPosition = at;
            p.transform.localScale = size;
            p.transform.localEulerAngles = euler;
            var r = p.GetComponent<Renderer>();
            r.sharedMaterial = material;
            // The primitive parts cast no shadows.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return p.transform;
        }

        /// <summary>Rigged body if one is in the project, otherwise the stand-in.</summary>
        void ShowPose()
        {
            if (animator != null) { ShowRiggedPose(); return; }
            ShowStandInPose();
        }

        void ShowStandInPose()
        {
            DogState s = ShownState;
            // upright moves from 0 to 1 in riseSeconds and back in dropSeconds, never faster than
            // 0.05 s. At full upright the hips tip by 72 degrees.
            float target = s == DogState.Rising || s == DogState.Staring ? 1f : 0f;
            float rate = s == DogState.Dropping
                ? 1f / Mathf.Max(0.05f, tuning.dropSeconds)
                : 1f / Mathf.Max(0.05f, tuning.riseSeconds);
            upright = Mathf.MoveTowards(upright, target, rate * Time.deltaTime);

            if (pose != null)
                pose.localRotation = Quaternion.Euler(-72f * Mathf.SmoothStep(0f, 1f, upright), 0f, 0f);

            // The eyes swap to the glowing material while it stares, once, when the state changes.
            if (shownState != s && eyeRenderers != null)
            {
                shownState = s;
                bool staring = s == DogState.Staring;
                foreach (Renderer r in eyeRenderers)
                {
                    r.sharedMaterial = staring ? eyeMaterial : eyePlain;
                    r.transform.localScale = Vector3.one * (staring ? 0.085f : 0.06f);
                }
            }
        }
    }
}
