using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using Husk.Items;
using Husk.Net;
using Husk.Player;
using Husk.UI;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Husk.Creatures
{
    /// <summary>
    /// V's dog. It follows one step behind along the trail its owner walked, and it sits
    /// once its owner has stood still for a while.
    /// </summary>
    public class VDog : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Empty during a stroke, matching Interact, which ignores E until it ends.
        /// </summary>
        public string Prompt => petTimer > 0f ? "" : Texts.F("E: pet {0}", DogName);

        public const string BodyPath = "Creatures/VDogBody";

        // What the dog's animator is playing.
        public const int PoseStand = 0;
        public const int PoseSit = 1;
        public const int PoseSniff = 2;
        public const int PoseFound = 3;
        public const int PosePetted = 4;
        public const int PosePettedVeryHappy = 5;
        public static string DogName = "Yuki";
        /// <summary>
        /// Indexed by (int)YukiKind, so this order must match the enum.
        /// </summary>
        public static readonly string[] KindNames = { "the things to find", "lighter fluid", "spray cans", "cigarettes", "a bottle" };

        public Transform Follow { get; private set; }
        public float Speed { get; private set; }
        public bool Sitting { get; private set; }
        public bool BeingPetted => petTimer > 0f;
        public bool VeryHappy => petTimer > 0f && petByV;
        public int Pose { get; private set; }
        /// <summary>Sanity the most recent stroke gave.</summary>
        public float LastPetSanity { get; private set; }

        private readonly VDogTrail trail = new VDogTrail();
        private VDogTuning tuning;
        private int next;                 // index of the next corner on the trail
        private Animator animator;
        private bool hasPettedStates;     // whether the body has both petted clips
        private Vector3 lastFollowPosition;
        private float stillFor;

        private float petTimer;           // seconds of the current stroke left
        private float petLength;
        private bool petByV;
        private Transform petter;
        private static VDogPetting petting;
        public static bool? LocalIsVForTests;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => (petting, LocalIsVForTests) = (null, null);

        private const float YipLoopSeconds = 2.5f;  // one loop of the very happy clip
        private const float YipSeconds = 1.13f;     // his own bark, at the head of that clip

        private int barksDone;
        private SoundLibrary sounds;

        public static VDog Make(Transform follow, Scene scene)
        {
            GameObject go = new GameObject(DogName);
            if (scene.IsValid()) SceneManager.MoveGameObjectToScene(go, scene);
            VDog dog = go.AddComponent<VDog>();
            dog.Follow = follow;
            // AddComponent has already run Awake, so tuning is loaded before PlaceBehind reads
            // followDistance.
            dog.PlaceBehind();
            return dog;
        }

        private void Awake()
        {
            FrameSpikeLog.Mark("Yuki (V's dog) is made");
            tuning = VDogTuning.Load();
            // One petting record shared by every dog, and kept across scenes until ResetStatics
            // clears it.
            petting ??= new VDogPetting(tuning);

            GameObject prefab = Resources.Load<GameObject>(BodyPath);
            if (prefab != null)
            {
                GameObject body = Instantiate(prefab, transform);
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = Quaternion.identity;
                animator = body.GetComponentInChildren<Animator>();
                if (animator != null)
                {
                    animator.applyRootMotion = false;   // the dog walks on the trail, not on its feet
                    hasPettedStates = animator.HasState(0, Animator.StringToHash("Petted"))
                        && animator.HasState(0, Animator.StringToHash("PettedVeryHappy"));
                }
            }

            // So E can pet him.
            BoxCollider box = gameObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, 0.45f, 0f);
            box.size = new Vector3(0.5f, 0.9f, 1.1f);
            gameObject.layer = 2;   // IgnoreRaycast: the camera never collides with him
            AmbienceDirector director = Object.FindAnyObjectByType<AmbienceDirector>();
            if (director != null) sounds = director.Library;
        }

        private void PlaceBehind()
        {
            if (Follow == null) return;
            Vector3 back = Flat(Follow.forward);
            Vector3 spot = Follow.position - back * tuning.followDistance;
            // Behind, else to either side, else in front: the first spot on the floor the V stands on.
            foreach (float angle in new float[] { 0f, 90f, -90f, 180f })
            {
                // Rotates the "behind" vector: 0 is behind, ±90 to either side, 180 in front. The
                // 0.6 m height check rejects floors above or below the V.
                Vector3 probe = Follow.position - Quaternion.Euler(0f, angle, 0f) * back * tuning.followDistance;
                if (NavMesh.SamplePosition(probe, out NavMeshHit hit, 0.4f, NavMesh.AllAreas)
                    && Mathf.Abs(hit.position.y - Follow.position.y) < 0.6f)
                {
                    // Keeps the probe's x and z but the V's height. If no probe succeeds, he is
                    // placed straight behind anyway.
                    spot = new Vector3(probe.x, Follow.position.y, probe.z);
                    break;
                }
            }
            transform.SetPositionAndRotation(spot, Quaternion.LookRotation(Flat(Follow.position - spot)));
            trail.Clear();
            trail.Record(Follow.position);
            next = 0;
            lastFollowPosition = Follow.position;
            Speed = 0f;
        }

        /// <summary>
        /// A vector with no length on the ground becomes world forward, so LookRotation is never
        /// given zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }

        private void Update()
        {
            using (FrameSpikeLog.Timed("VDog.Update"))
            {
CatchUp();
TellTheOthers();
            }
        }
        private void CatchUp()
        {
            float dt = Time.deltaTime;
            // With a time scale of zero nothing moves, and no trail or timer advances.
            if (dt <= 0f) return;                           // paused
            if (Follow == null) { SitWhereHeIs(); return; }
            ReadYukiKey();
            // A watched dog only copies what it is told. It neither records the trail nor reads
            // commands beyond the chooser check above.
            if (ShowsTheSharedDog) { FollowTheShared(dt); return; }

            // The trail remembers where the V has been.
            Vector3 at = Follow.position;
            bool teleported = trail.Record(at);
            if (Leading)
            {
                // If he loses track of the V, he comes back.
                if (teleported || Vector3.Distance(transform.position, at) > tuning.catchUpDistance + 5f)
                {
                    EndLead("Yuki lost you and comes back.");
                    PlaceBehind();
                }
                else
                {
                    // While leading, a stroke holds him in place. The lead itself stays on.
                    if (petTimer > 0f) { BePetted(dt); return; }
                    LeadStep(dt);
                    return;
                }
            }
            float gap = trail.LengthFrom(next, transform.position, at);
            // After a snap the gap is the follow distance, so he wants no speed this frame.
            if (teleported || gap > tuning.catchUpDistance) { PlaceBehind(); gap = tuning.followDistance; }

            // How long the V has stood still decides when he sits.
            if ((at - lastFollowPosition).sqrMagnitude > 0.0004f) stillFor = 0f;
            else stillFor += dt;
            lastFollowPosition = at;

            // Being petted he stands still and looks up.
            if (petTimer > 0f) { BePetted(dt); return; }

            // The 0.05 m dead band keeps him from twitching on and off at the follow distance.
            bool running = gap - tuning.followDistance > 0.05f;
            // Between a walk and a run, but never faster than he should.
            float want = running ? Mathf.Clamp((gap - tuning.followDistance) * 2.2f, 0.6f, tuning.maxSpeed) : 0f;
            // Speed changes by at most 14 m/s per second. At 60 fps that is about 0.23 m/s per
            // frame.
            Speed = Mathf.MoveTowards(Speed, want, 14f * dt);   // turns on the spot, starts and stops sharp

            // Walk, and face where he is going.
            Vector3 before = transform.position;
            transform.position = trail.Walk(transform.position, ref next, Speed * dt);
            Vector3 step = transform.position - before; step.y = 0f;
            Vector3 aim = step.sqrMagnitude > 1e-6f ? step : Flat(at - transform.position);
            // Smoothing that does not depend on frame rate: at 60 fps it turns about 12.5% of the
            // remaining angle each frame.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Flat(aim)), 1f - Mathf.Exp(-8f * dt));

            // He sits only when he has stopped and the V has been still for sitAfterSeconds.
            // Either alone keeps him standing.
            Sitting = Speed < 0.05f && stillFor >= tuning.sitAfterSeconds;
            ShowPose(Sitting ? PoseSit : PoseStand, Speed);
        }

        private void BePetted(float dt)
        {
            petTimer -= dt;
            Speed = 0f;
            if (petter != null)
            {
                Vector3 towards = Flat(petter.position - transform.position);
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(towards), 1f - Mathf.Exp(-6f * dt));
            }

            // Seconds since the stroke began, measured against barkTimes.
            float elapsed = petLength - petTimer;
            // His own bark now belongs to the clip: it opens the very happy one.
            if (petByV && hasPettedStates) YipWithTheClip();
            // Without that clip his bark is timed from the start of the stroke.
            else while (barksDone < barkTimes.Length && elapsed >= barkTimes[barksDone]) { Bark(); barksDone++; }

            // Falls back to the found or sit pose when the body lacks the petted clips.
            int pose = petByV ? (hasPettedStates ? PosePettedVeryHappy : PoseFound)
                              : (hasPettedStates ? PosePetted : PoseSit);
            ShowPose(pose, 0f);
            // Clearing stillFor makes him stand for sitAfterSeconds again before sitting.
            if (petTimer <= 0f) { petTimer = 0f; stillFor = 0f; }   // he walks off out of it
        }

        /// <summary>Moments into a stroke at which he barks when there is no clip to time it.</summary>
        private float[] barkTimes = new float[0];

        private float lastYipPhase = -1f;
        private void YipWithTheClip()
        {
            if (animator == null) return;
            AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);
            // During a transition normalizedTime may still be moving, so no phase is read until
            // the clip plays on its own.
            if (!info.IsName("PettedVeryHappy") || animator.IsInTransition(0)) return;
            // Assumes the clip is YipLoopSeconds long. For example, normalizedTime 2.4 gives a
            // phase of 0.4 × 2.5 = 1.0 s into the current loop.
            float phase = (info.normalizedTime % 1f) * YipLoopSeconds;
            // Once a loop, as the clip passes the end of his bark.
            if (lastYipPhase >= 0f && lastYipPhase < YipSeconds && phase >= YipSeconds) Bark();
            lastYipPhase = phase;
        }

        private static readonly int PoseId = Animator.StringToHash("Pose");
        private static readonly int SpeedId = Animator.StringToHash("Speed");

        private void ShowPose(int pose, float speed)
        {
            Pose = pose;
            if (animator == null) return;
            animator.SetInteger(PoseId, pose);
            animator.SetFloat(SpeedId, speed);
        }

        private void Bark()
        {
            // One of his own barks, taken at random, played where he stands and captioned.
            AudioClip clip = sounds != null ? SoundLibrary.Pick(sounds.dogBarks) : null;
            if (clip != null)
                Subtitles.Caption("dog-bark", OneShotAudio.Play(clip, transform.position + Vector3.up * 0.6f, 0.9f, Random.Range(0.97f, 1.06f), 18f, 0f, 1f));
        }

        public void Interact()
        {
            if (petTimer > 0f) return;
            // Online `BeingPetted` and the animation are copies of the host's run, so the flag here never
            // moves for a client; two quick Es at once is enough to start two strokes and hand out
            // sanity both times. Ask the host, who starts one and tells everyone; it ignores a second
            // that lands while one is still going. Offline it is started right here.
            if (GameManager.Online && CoopRun.Instance != null) CoopRun.Instance.AskToPetDog();
            else
            {
                PlayerController local = LocalPlayer.Controller;
                StartPet(local != null ? local.transform : null, LocalIsV(), mine: true);
            }
        }

        /// <summary>
        /// One stroke: the pose, the pay, the bark.
        /// Anyone may start one, so it is here rather than in Interact.
        /// </summary>
        public void StartPet(Transform by, bool isV, bool mine)
        {
            PlayerController local = LocalPlayer.Controller;
            petter = by;
            petByV = isV;
            // Both are set together, so elapsed time starts at zero.
            petLength = petTimer = tuning.petSeconds;
            barksDone = 0;
            lastYipPhase = -1f;
            // Timed barks only for the V without the very happy clip. Otherwise the clip times
            // them, or there are none.
            barkTimes = isV && !hasPettedStates ? new float[] { 0.9f, 1.5f } : new float[0];
            // Strokes started for others still play the pose and barks, but only the caller with
            // mine set gains sanity.
            if (!mine) return;   // only the one who stroked him is paid

            // Asked of the shared petting record with the current time, so its result depends on
            // earlier strokes across dogs.
            LastPetSanity = petting.SanityFor(isV, Time.time);
            PlayerSanity sanity = local != null ? local.GetComponent<PlayerSanity>() : null;
            if (sanity != null && LastPetSanity > 0f) sanity.Restore(LastPetSanity);
        }

        /// <summary>Online, whether we are the one who chose V; offline never.</summary>
        public static bool LocalIsV()
        {
            // A test override wins over every other check, offline included.
            if (LocalIsVForTests is { } forced) return forced;
            if (!GameManager.Online) return false;
            int vIndex = VDogKeeper.VIndex();
            foreach (NetPlayer p in Object.FindObjectsByType<NetPlayer>(FindObjectsSortMode.None))
                if (p.IsMine) return p.Character.Value == vIndex;
            return false;
        }

        // ---------------------------------------------------------------------
        // Follow his nose.
        // ---------------------------------------------------------------------

        private YukiSearch search;
        private int leadCorner;
        private readonly List<Vector3> leadPath = new List<Vector3>();
        /// <summary>
        /// Created on first use. If that comes before Awake has loaded tuning, it loads its own.
        /// </summary>
        private YukiSearch Search => search ??= new YukiSearch(tuning != null ? tuning : VDogTuning.Load());

        public bool Leading => Search.Leading;
        public Vector3 LeadTarget { get; private set; }
        public bool AtTarget { get; private set; }
        public YukiKind ChooserKind => Search.Kind;
        public bool ChooserOpen => Search.ChooserOpen;
        public float CooldownLeft => Search.CooldownLeft(Time.time);

        private float messageUntil;

        public string Message => Time.time < messageUntil ? message : "";
        private string message = "";

        private float foundTimer;
        private float nextFoundBark;
        private YukiKind chosenKind;
        private bool localIsV;
        private float nextVCheck;

        private void ReadYukiKey()
        {
            // Only the V asks; everyone else just watches him.
            if (Time.unscaledTime >= nextVCheck) { nextVCheck = Time.unscaledTime + 0.5f; localIsV = !ViewForTests && LocalIsV(); }
            if (!localIsV) { Search.CloseChooser(); return; }

            // Someone typing at the terminal must not be able to send him off.
            PlayerController local = LocalPlayer.Controller;
            InputReader input = local != null ? local.GetComponent<InputReader>() : null;
            // Only while playing, and only from an active reader, so disabled input cannot open
            // the chooser.
            if (input != null && input.isActiveAndEnabled && input.YukiPressedThisFrame && GameManager.IsPlaying)
                PressYuki();
            if (Search.ChoiceMade(Time.time)) Choose(ChooserKind);
        }

        /// <summary>The key: opens or steps the chooser, or says why he cannot go.</summary>
        public void PressYuki()
        {
            switch (Search.PressR(Time.time))
            {
                case YukiSearch.Press.AlreadyLeading: Say("Yuki is already leading you."); return;
                case YukiSearch.Press.Resting: Say(Texts.F("Yuki needs a moment ({0} s).", Mathf.CeilToInt(CooldownLeft))); return;
            }
        }

        /// <summary>The V named what to find: find the nearest one and lead there.</summary>
        public void Choose(YukiKind kind)
        {
            Search.CloseChooser();
            chosenKind = kind;
            Transform from = Follow;
            if (from == null) return;
            if (!FindNearest(kind, from.position, out Vector3 target))
            {
                Say(Texts.F("Yuki sniffs about, but cannot find any {0} he can reach.", Texts.T(KindNames[(int)kind])));
                return;
            }
            // Online the host starts the lead and tells everyone. Offline it starts here.
            if (GameManager.Online && CoopRun.Instance != null) CoopRun.Instance.AskYukiLead(target);
            else StartLead(target);
        }

        private void Say(string text) { message = text; messageUntil = Time.time + 3.5f; }

        private bool FindNearest(YukiKind kind, Vector3 from, out Vector3 target)
        {
            target = default;
            List<Vector3> spots = new List<Vector3>();
            ItemSpawner spawner = Object.FindAnyObjectByType<ItemSpawner>();
            if (spawner != null)
            {
                if (kind == YukiKind.ThingsToFind)
                    foreach (ItemPickup it in spawner.Items)
                        if (it != null && it.isActiveAndEnabled) spots.Add(it.transform.position);
                if (kind == YukiKind.LighterFluid)
                    foreach (FuelPickup f in spawner.FuelCans)
                        if (f != null && f.isActiveAndEnabled) spots.Add(f.transform.position);
                if (kind == YukiKind.SprayCans)
                    foreach (SprayPickup s in spawner.SprayCans)
                        if (s != null && s.isActiveAndEnabled) spots.Add(s.transform.position);
            }
            if (kind == YukiKind.ThingsToFind)
                foreach (ThingPickup t in ThingPickup.DroppedHouseItems)
                    if (t != null && t.isActiveAndEnabled) spots.Add(t.transform.position);
            ComfortSpawner comforts = ComfortSpawner.Instance;
            if (comforts != null && (kind == YukiKind.Cigarettes || kind == YukiKind.Bottles))
                foreach (ComfortPickup c in comforts.Pickups)
                    if (c != null && c.isBottle == (kind == YukiKind.Bottles)) spots.Add(c.transform.position);

            // Walkable from here, not just near in a straight line.
            return YukiSearch.PickNearest(from, spots, spot => PathTo(spot), out target);
        }

        private bool PathTo(Vector3 to, List<Vector3> into = null)
        {
            // He can take either kind of passage, so try each with the kind of agent that uses it.
            NavMeshPath probe = new NavMeshPath();
            // The first agent type that gives a complete path wins. Both ends must lie within 2.5
            // m of that type's mesh.
            for (int t = 0; t < NavMesh.GetSettingsCount(); t++)
            {
                NavMeshQueryFilter filter = new NavMeshQueryFilter
                {
                    agentTypeID = NavMesh.GetSettingsByIndex(t).agentTypeID,
                    areaMask = NavMesh.AllAreas
                };
                if (NavMesh.SamplePosition(transform.position, out NavMeshHit a, 2.5f, filter)
                    && NavMesh.SamplePosition(to, out NavMeshHit b, 2.5f, filter)
                    && NavMesh.CalculatePath(a.position, b.position, filter, probe)
                    && probe.status == NavMeshPathStatus.PathComplete)
                {
                    // The corners begin at his own snapped position, so leading starts where he
                    // stands.
                    if (into != null) { into.Clear(); into.AddRange(probe.corners); }
                    return true;
                }
            }
            return false;
        }

        public void StartLead(Vector3 target)
        {
            if (ShowsTheSharedDog) return;   // Only the one who owns him commands him; the others see where he goes.
            // Without a walkable path he heads straight for the target.
            if (!PathTo(target, leadPath)) { leadPath.Clear(); leadPath.Add(target); }
            Search.Begin(Time.time, chosenKind);
            AtTarget = false;
            LeadTarget = target;
            leadCorner = 0;
            foundTimer = 0f;
            // The first bark comes 0.9 s after he reaches the spot.
            nextFoundBark = 0.9f;     // he reaches it and barks a moment later
            if (localIsV || LocalIsVForTests == true) Say(Texts.F("Yuki has the scent of {0}. Follow him!", Texts.T(KindNames[(int)chosenKind])));
        }

        private void EndLead(string why)
        {
            Search.End(Time.time);
            AtTarget = false;
            // The old trail is dropped, so he does not walk back over where the V went before the
            // lead.
            trail.Clear();
            if (Follow != null) trail.Record(Follow.position);
            next = 0;
            if (!string.IsNullOrEmpty(why) && (localIsV || LocalIsVForTests == true)) Say(why);
        }

        /// <summary>
        /// One step of leading: along the path's corners to the target, then standing there barking
        /// until the V arrives or he gives up.
        /// </summary>
        private void LeadStep(float dt)
        {
            Vector3 v = Follow.position;
            // Checked first, so once the V reaches the target he stops leading, even mid-path.
            if (Search.Arrived(v, LeadTarget)) { EndLead(""); return; }   // The V is there; now it is theirs to find.
            if (Search.GivenUp(Time.time))
            {
                EndLead("Yuki gives up and comes back to you.");
                return;
            }

            if (leadCorner >= leadPath.Count)
            {
                // Nothing of the path left; he is standing where it is and making sure.
                AtTarget = true;
                Speed = 0f;
                Vector3 to = LeadTarget - transform.position; to.y = 0f;
                // The squared value 0.01 is 10 cm. That close, he faces the V instead of the spot.
                if (to.sqrMagnitude < 0.01f) to = v - transform.position;   // He is right on top of it.
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Flat(to)), 1f - Mathf.Exp(-6f * dt));
                foundTimer += dt;
                // From 0.9 s the next bark comes 0.6 s later when the time modulo 3 is under 1 s,
                // else 2.4 s later. That gives barks at 0.9, 1.5, 3.9, 4.5, 6.9 s: a pair every 3
                // s.
                if (foundTimer >= nextFoundBark) { Bark(); nextFoundBark += Mathf.Repeat(nextFoundBark, 3f) < 1f ? 0.6f : 2.4f; }
                ShowPose(PoseFound, 0f);
                return;
            }
            float gap = Vector3.Distance(transform.position, v);
            float want = Search.WantedSpeed(gap);
            Speed = Mathf.MoveTowards(Speed, want, 10f * dt);

            // He walks the path's corners off one at a time.
            Vector3 before = transform.position;
            float left = Speed * dt;
            // One frame's distance can pass several corners. The leftover carries on to the next.
            while (left > 0f && leadCorner < leadPath.Count)
            {
                Vector3 corner = leadPath[leadCorner];
                float d = Vector3.Distance(transform.position, corner);
                if (d <= left) { transform.position = corner; left -= d; leadCorner++; }
                else { transform.position = Vector3.MoveTowards(transform.position, corner, left); left = 0f; }
            }
            Vector3 step = transform.position - before; step.y = 0f;
            Vector3 aim = step.sqrMagnitude > 1e-6f ? step : v - transform.position;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Flat(aim)), 1f - Mathf.Exp(-8f * dt));
            ShowPose(PoseStand, Speed);
        }

        private void OnGUI()
        {
            if (!localIsV && LocalIsVForTests != true) return;
            string text = null;
            if (ChooserOpen) text = Texts.F("Yuki, find {0}?   ({1}: something else)", Texts.T(KindNames[(int)ChooserKind]), KeyBindings.Key(GameKey.Yuki));
            else if (Message.Length > 0) text = Texts.Show(Message);
            else if (Leading && !AtTarget) text = Texts.F("Yuki is leading you to {0}.", Texts.T(KindNames[(int)chosenKind]));
            else if (AtTarget) text = Texts.T("Yuki has found it. Go to him.");
            if (text == null) return;

            float s = UiStyle.Scale;
            Rect box = new Rect(Screen.width * 0.25f, Screen.height * 0.12f, Screen.width * 0.5f, 44f * s);
            UiStyle.Plate(box, 0f, alpha: 0.94f);
            UiStyle.ShadowedLabel(new Rect(box.x, box.y - 1f * s, box.width, box.height),
                text, UiStyle.Text(24, UiStyle.Pale, TextAnchor.MiddleCenter));
        }

        // -- Seen by everyone else online --------------------------------------

        /// <summary>The pose last told to the others.</summary>
        private int toldPose = -1;

        /// <summary>Editor toggle: shows the shared dog's own path instead of following his.</summary>
        public bool ViewForTests { get; set; }

        /// <summary>Online everyone but the V sees the dog the V's machine moves; offline he is always the real one.</summary>
        public bool ShowsTheSharedDog =>
            ViewForTests || (GameManager.Online && !localIsV);

        private NetPlayer followBody;
        private NetPlayer FollowBody
        {
            get
            {
                if (followBody == null && Follow != null) followBody = Follow.GetComponent<NetPlayer>();
                return followBody;
            }
        }

        private const float TellEvery = 0.2f;
        private float nextTell;

        /// <summary>
        /// Speed, pose and place, every 0.2 seconds or as soon as the pose changes.
        /// </summary>
        private void TellTheOthers()
        {
            // Nothing is sent offline or from a watched dog.
            if (!GameManager.Online || ShowsTheSharedDog || Follow == null) return;
            // Only the machine of the one he follows tells the others.
            if (Time.unscaledTime >= nextTell || Pose != toldPose)
            {
                NetPlayer me = FollowBody;
                if (me != null && me.IsMine)
                {
                    // The timer only moves when this machine owns the followed player, so others
                    // keep retrying each frame.
                    nextTell = Time.unscaledTime + TellEvery;
                    toldPose = Pose;
                    me.TellYuki(new YukiNet
                    {
                        present = true,
                        position = transform.position,
                        yaw = transform.eulerAngles.y,
                        pose = (byte)Pose,
                        speed = Speed,
                    });
                }
            }
        }

        /// <summary>Shows the dog as his owner's machine last told it, eased towards that.</summary>
        private void FollowTheShared(float dt)
        {
            // Here only the timer runs, so BeingPetted and Prompt clear on watchers too.
            if (petTimer > 0f) petTimer = Mathf.Max(0f, petTimer - dt);   // the stroke runs out here too
            NetPlayer owner = FollowBody;
            // With nothing told, the last pose is kept and he does not move.
            if (owner == null || !owner.Yuki.present) { ShowPose(Pose, 0f); return; }

            YukiNet want = owner.Yuki;
            Vector3 at = want.position;
            // Ease towards the told place; a big jump is taken at once.
            float ease = 1f - Mathf.Exp(-10f * dt);
            // The squared value 25 is 5 m. Beyond that, easing would drag him visibly across the
            // map, so he snaps.
            transform.position = (at - transform.position).sqrMagnitude > 25f ? at : Vector3.Lerp(transform.position, at, ease);
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, want.yaw, 0f), ease);
            Speed = want.speed;
            Sitting = want.pose == PoseSit;
            ShowPose(want.pose, want.speed);
            // His barks are timed here from the pose rather than sent.
            if (want.pose == PoseFound)
            {
                foundTimer += dt;
                // Same cadence as while leading, so every machine barks at the same moments from
                // the shared pose alone.
                if (foundTimer >= nextFoundBark) { Bark(); nextFoundBark += Mathf.Repeat(nextFoundBark, 3f) < 1f ? 0.6f : 2.4f; }
            }
            else { foundTimer = 0f; nextFoundBark = 0.9f; }
            // The very happy clip's mouth: his own bark at its head, same as the one for the V.
            if (want.pose == PosePettedVeryHappy) YipWithTheClip(); else lastYipPhase = -1f;
        }

        /// <summary>With nobody to follow, he sits where he was left.</summary>
        private void SitWhereHeIs()
        {
            Speed = 0f;
            Sitting = true;
            ShowPose(PoseSit, 0f);
        }
    }
}
