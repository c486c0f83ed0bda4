using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// A soldier standing at his post. He turns toward whatever he is asked
    /// to watch, waves people back, raises his rifle and fires a warning
    /// shot, all through one shared animator controller.
    /// </summary>
    [DisallowMultipleComponent]
    public class SoldierBody : MonoBehaviour
    {
        /// <summary>
        /// The controller shared by all soldiers, loaded from Resources at
        /// runtime.
        /// </summary>
        public const string ControllerResource = "Soldiers/SoldierAnimator";

        /// <summary>
        /// Animator parameters.
        /// </summary>
        static readonly int WaveHash = Animator.StringToHash(SoldierClips.WaveTrigger);
        /// <summary>
        /// These hashes must match the parameter names in SoldierClips and in the controller, or
        /// the calls set nothing.
        /// </summary>
        static readonly int AimingHash = Animator.StringToHash(SoldierClips.AimingBool);
        static readonly int ShootHash = Animator.StringToHash(SoldierClips.ShootTrigger);
        static readonly int WaveSpeedHash = Animator.StringToHash(SoldierClips.WaveSpeed);

        [Tooltip("Which of the three men this is (soldier_a, soldier_b, soldier_c).")]
        public string id;

        public Animator Animator { get; private set; }
        public Transform RifleGrip { get; private set; }
        public Transform RifleMuzzle { get; private set; }
        public Transform RifleStock { get; private set; }
        public Transform RifleHandguard { get; private set; }

        /// <summary>True while the rifle is raised to the shoulder.</summary>
        public bool IsAiming { get; private set; }

        /// <summary>How many waves/shots were started.</summary>
        public int WavesStarted { get; private set; }
        public int ShotsStarted { get; private set; }

        void Awake()
        {
            Setup();
        }

        /// <summary>
        /// Hooks up the animator and controller, strips colliders, turns off
        /// shadow casting and finds the rifle's parts. Safe to call twice.
        /// </summary>
        public void Setup()
        {
            Animator = GetComponent<Animator>();
            // An animator is added when missing, so the rest of Setup always has one to assign to.
            if (Animator == null) Animator = gameObject.AddComponent<Animator>();

            RuntimeAnimatorController controller =
                Resources.Load<RuntimeAnimatorController>(ControllerResource);

            // A missing controller is a broken build, not a vanished soldier:
            // say it aloud.
            if (controller == null)
                Debug.LogWarning("[HUSK] Resources/Soldiers/SoldierAnimator is missing: the soldiers "
                    + "will stand in their stiff pose. Run Tools > HUSK > Build Soldiers.");

            Animator.runtimeAnimatorController = controller;
            Animator.applyRootMotion = false;
            // Off screen the state machine keeps running but the bones are not written.
            Animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;

            // A soldier is scenery: he must not bump the player or stop
            // anything.
            foreach (var col in GetComponentsInChildren<Collider>())
                if (Application.isPlaying) Object.Destroy(col);
                else Object.DestroyImmediate(col);

            foreach (var r in GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            if (GetComponent<BodyLighting>() == null)
                gameObject.AddComponent<BodyLighting>();

            // Any of these may be null on a rig without that part; MuzzlePosition and Flash fall
            // back to the body.
            RifleGrip = FindDeep(transform, "RifleGrip");
            RifleMuzzle = FindDeep(transform, "RifleMuzzle");
            RifleStock = FindDeep(transform, "RifleStock");
            RifleHandguard = FindDeep(transform, "RifleHandguard");
        }

        /// <summary>
        /// True when a gesture can be asked for. A man without the
        /// controller only stands.
        /// </summary>
        public bool CanGesture => Animator != null &&
                                  Animator.runtimeAnimatorController != null &&
                                  Animator.isActiveAndEnabled;

        /// <summary>
        /// True when the animator is in the named state on its base layer,
        /// not in the middle of getting there.
        /// </summary>
        public bool InState(string state)
        {
            if (!CanGesture) return false;
            if (Animator.GetCurrentAnimatorStateInfo(0).IsName(state))
                return !Animator.IsInTransition(0);
            return false;
        }

        /// <summary>
        /// Raise a hand to stop somebody coming closer. Heat decides how fast
        /// the wave plays.
        /// </summary>
        /// <returns>True if the wave was started; false if there is no rig
        /// or the man is mid-gesture.</returns>
        public bool Wave(float heat)
        {
            if (!CanGesture) return false;
            // No wave while the rifle is up; he must lower it first.
            if (IsAiming) return false;
            // He is already waving: a second request while one is in
            // flight is not a second wave.
            if (!InState(SoldierClips.Guard)) return false;
            // Heat 0 plays at 0.85, heat 1 at 1.5 and heat 0.6 at 1.24.
            Animator.SetFloat(WaveSpeedHash, SoldierReactions.WaveSpeed(heat));
            Animator.ResetTrigger(WaveHash);
            Animator.SetTrigger(WaveHash);
            WavesStarted++;
            return true;
        }

        /// <summary>
        /// Bring the rifle up, or lower it.
        /// </summary>
        public void SetAiming(bool aiming)
        {
            // The flag is kept even without a controller, so Wave still refuses while he is meant
            // to be aiming.
            IsAiming = aiming;
            if (!CanGesture) return;
            Animator.SetBool(AimingHash, aiming);
            // Lowering clears a pending shot, so it cannot go off the next time he raises.
            if (!aiming) Animator.ResetTrigger(ShootHash);
        }

        /// <summary>
        /// The warning shot. If he is not aiming yet, the rifle is raised
        /// first and the trigger does the rest.
        /// </summary>
        /// <returns>True if the shot was started.</returns>
        public bool FireWarningShot()
        {
            if (!CanGesture) return false;
            // Raising and the shot trigger are set in the same frame; the controller plays the
            // shot once the rifle is up.
            if (!IsAiming) SetAiming(true);
            Animator.ResetTrigger(ShootHash);
            Animator.SetTrigger(ShootHash);
            // This counts requests, not shots that finished playing.
            ShotsStarted++;
            return true;
        }

        /// <summary>
        /// The flash at the muzzle: a short-lived point light.
        /// </summary>
        public void Flash()
        {
            var go = new GameObject("Muzzle flash");
            // With worldPositionStays false the light sits at the muzzle's own origin, or at his
            // feet when there is no muzzle.
            go.transform.SetParent(RifleMuzzle != null ? RifleMuzzle : transform, false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 16f;
            light.intensity = 9f;
            light.color = new Color(1f, 0.78f, 0.45f);
            light.shadows = LightShadows.None;
            // 0.07 s is about two frames at 30 fps.
            Destroy(go, 0.07f);
        }

        // Where this man is asked to look, and until when.
        Vector3 faceTarget;
        float faceUntil;

        // The turn is added to the yaw this man was placed with, never
        // saved in place of it.
        float baseYaw;
        bool baseYawKnown;

        /// <summary>
        /// Say where to look, for a moment. The turn eases rather than snaps,
        /// and when the time is up he turns back to his own yaw.
        /// </summary>
        public void FaceTowards(Vector3 point, float seconds)
        {
            // Base yaw is taken on the first call only, so repeated looks are measured from where
            // he was placed, not from where he had already turned.
            CaptureBase();
            faceTarget = point;
            // A zero or negative time means he does not look at all.
            faceUntil = Time.time + seconds;
        }

        void CaptureBase()
        {
            // Once taken, the base is never refreshed, so yaw set on him later by other code is
            // turned back from.
            if (baseYawKnown) return;
            baseYaw = transform.eulerAngles.y;
            baseYawKnown = true;
        }

        // How fast he turns toward a target, how fast he turns back, and the
        // most he turns away from his own yaw, in degrees.
        const float TurnRate = 140f;
        const float RelaxRate = 45f;
        const float MostTurn = 75f;

        void Update()
        {
            CaptureBase();
            bool looking = Time.time < faceUntil;
            float want = baseYaw;
            if (looking)
            {
                var d = faceTarget - transform.position;
                d.y = 0f;
                // Within 0.1 m horizontally the direction is meaningless, so he keeps his own yaw.
                if (d.sqrMagnitude > 0.01f)
                {
                    var to = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                    // DeltaAngle takes the short way round, then the offset is capped. With base
                    // 0, a target at 120 gives 75 and one at 350 gives -10.
                    want = baseYaw + Mathf.Clamp(Mathf.DeltaAngle(baseYaw, to), -MostTurn, MostTurn);
                }
            }
            float current = transform.eulerAngles.y;
            // Turning toward a target at 140°/s takes about 0.54 s for a full 75°; turning back at
            // 45°/s takes about 1.7 s.
            float next = Mathf.MoveTowardsAngle(current, want,
                (looking ? TurnRate : RelaxRate) * Time.deltaTime);
            // Once settled, the rotation is not rewritten.
            if (!Mathf.Approximately(next, current))
            {
                // Only yaw is written; pitch and roll are set to zero.
                transform.rotation = Quaternion.Euler(0f, next, 0f);
            }
        }

        /// <summary>
        /// Where the man's mouth is: just above the head bone, or a fixed
        /// height over his feet when there is no humanoid rig.
        /// </summary>
        public Vector3 MouthPosition
        {
            get
            {
                // Bones can only be looked up on a humanoid avatar.
                var head = Animator != null && Animator.isHuman
                    ? Animator.GetBoneTransform(HumanBodyBones.Head) : null;
                if (head != null)
                    return head.position + Vector3.up * 0.1f;
                return transform.position + Vector3.up * 1.65f;
            }
        }

        /// <summary>
        /// Where the rifle's muzzle is, or a fixed height over his feet when
        /// he has none.
        /// </summary>
        public Vector3 MuzzlePosition =>
            RifleMuzzle != null
                ? RifleMuzzle.position
                : transform.position + Vector3.up * 1.4f;

        public static Transform FindDeep(Transform root, string name)
        {
            // Depth first; the first match wins, and the root itself counts if it has the name.
            if (root.name == name) return root;
            foreach (Transform child in root)
            {
                var t = FindDeep(child, name);
                if (t != null) return t;
            }
            return null;
        }
    }

    /// <summary>
    /// The soldier controller's state names, parameter names and clip
    /// lengths.
    /// </summary>
    public static class SoldierClips
    {
        public const string Guard = "Guard";
        public const string WaveBack = "WaveBack";
        public const string Raise = "Raise";
        public const string Aim = "Aim";
        public const string Lower = "Lower";
        public const string WarningShot = "WarningShot";

        public const string WaveTrigger = "Wave";
        public const string AimingBool = "Aiming";
        public const string ShootTrigger = "Shoot";
        public const string WaveSpeed = "WaveSpeed";

        public const float Fps = 30f;

        /// <summary>The frame of the warning shot on which it fires.</summary>
        public const int ShotFrame = 15;
        /// <summary>
        /// This must equal ShotFrame / Fps: 15 / 30 = 0.5.
        /// </summary>
        public const float ShotSeconds = 0.5f;

        /// <summary>Each clip with its length in frames and whether it loops.</summary>
        public static readonly (string name, int frames, bool loops)[] All =
        {
            ("Guard", 150, true),
            ("WaveBack", 72, false),
            ("Raise", 36, false),
            ("Aim", 90, true),
            ("Lower", 30, false),
            ("WarningShot", 66, false),
        };

        /// <summary>The length of a clip in seconds, or 0 if it is not known.</summary>
        public static float Seconds(string clip)
        {
            foreach (var c in All)
                if (c.name == clip) return c.frames / Fps;
            // An unknown or misspelt name gives 0 rather than an error.
            return 0f;
        }
    }

    /// <summary>
    /// Where the soldiers stand at a post. Each stands at a fixed offset from
    /// the post's centre, nudged by a random drawn from the post's index, and
    /// faces roughly back along the post.
    /// </summary>
    public static class SoldierPlan
    {
        /// <summary>
        /// Its length must equal SoldiersPerPost; PlacesFor sizes by Ids while reactions count by
        /// SoldiersPerPost.
        /// </summary>
        public static readonly string[] Ids =
            { "soldier_a", "soldier_b", "soldier_c" };

        /// <summary>How many soldiers stand at one post.</summary>
        public const int SoldiersPerPost = 3;

        /// <summary>
        /// The places of the soldiers at one post, with their yaw and id.
        /// </summary>
        public static Place[] PlacesFor(int postIndex, Vector3 centre, Vector3 along, Vector3 across)
        {
            // Project both onto the ground so a slope cannot lean a man.
            along = new Vector3(along.x, 0f, along.z).normalized;
            across = new Vector3(across.x, 0f, across.z).normalized;

            var places = new Place[Ids.Length];
            // Seeded by post index, so each post gets the same placement every run. Post 2 seeds
            // with 2035.
            var drawn = new System.Random(1973 + 31 * postIndex);
            for (int i = 0; i < places.Length; i++)
            {
                // Three draws per man, in this order. Adding or reordering draws moves every later
                // man. Side varies by ±0.4 m and beyond by ±0.3 m.
                float side = Side[i] + ((float)drawn.NextDouble() - 0.5f) * 0.8f;
                float beyond = Beyond[i] + ((float)drawn.NextDouble() - 0.5f) * 0.6f;

                // Facing back along the post, give or take a little either side.
                var towards = -along + across * ((float)drawn.NextDouble() - 0.5f) * 0.4f;
                // Yaw is measured from +z toward +x, the same way SoldierBody.Update measures it.
                float facing = Mathf.Atan2(towards.x, towards.z) * Mathf.Rad2Deg;

                places[i] = new Place
                {
                    position = centre + across * side + along * beyond,
                    yaw = facing,
                    id = Ids[(postIndex + i) % Ids.Length],
                };
            }
            return places;
        }

        public struct Place
        {
            public Vector3 position;
            public float yaw;
            public string id;
        }

        /// <summary>
        /// Other spots around a position to try when it will not do, nearest
        /// first.
        /// </summary>
        public static Vector3[] Alternatives(Vector3 position, Vector3 along, Vector3 across)
        {
            along = new Vector3(along.x, 0f, along.z).normalized;
            across = new Vector3(across.x, 0f, across.z).normalized;

            var list = new System.Collections.Generic.List<Vector3>();
            // Four rings of five spots gives 20, nearest ring first. None steps straight back
            // along -along.
            foreach (float beyond in new[] { 0.9f, 1.8f, 2.7f, 3.6f })
            {
                list.Add(position + across * beyond);
                list.Add(position - across * beyond);
                list.Add(position + along * beyond);
                list.Add(position + across * beyond + along * beyond);
                list.Add(position - across * beyond + along * beyond);
            }
            return list.ToArray();
        }

        // The soldiers' spots, as offsets from the post's centre across and
        // along it.
        static readonly float[] Side = { -2.5f, 0.3f, 2.7f };
        /// <summary>
        /// Both arrays need at least Ids.Length entries.
        /// </summary>
        static readonly float[] Beyond = { 1.8f, 2.4f, 1.9f };
    }

    /// <summary>
    /// What soldiers do on a line of dialogue.
    /// </summary>
    public static class SoldierReactions
    {
        /// <summary>
        /// How long the rifle stays up on a warning.
        /// </summary>
        public const float AimHoldSeconds = 9f;

        /// <summary>
        /// Past this far beyond the warning distance, a man stops aiming.
        /// </summary>
        public const float LetGoBeyond = 6f;

        /// <summary>
        /// How long after the shot is asked for it fires.
        /// </summary>
        public static float ShotLead => SoldierClips.ShotSeconds;

        public static SoldierReaction For(SoldierLine line, float heat)
        {
            // Out-of-range heat is clamped, so 0.6 exactly is the first heat that brings two men.
            heat = Mathf.Clamp01(heat);
            switch (line)
            {
                case SoldierLine.Halt:
                case SoldierLine.RoadClosed:
                case SoldierLine.TurnBack:
                case SoldierLine.BackUp:
                case SoldierLine.GetInside:
                case SoldierLine.GoHome:
                case SoldierLine.TurnBackAngry:
                    // One man waves; a second joins in once it matters.
                    return new SoldierReaction
                    {
                        what = SoldierDo.Wave,
                        men = heat >= 0.6f ? 2 : 1,
                        heat = heat,
                    };
                case SoldierLine.LastWarning:
                    return new SoldierReaction
                    {
                        what = SoldierDo.Aim,
                        men = SoldierPlan.SoldiersPerPost,
                        heat = 1f,
                    };
                case SoldierLine.WarningShot:
                    return new SoldierReaction
                    {
                        what = SoldierDo.Shoot,
                        men = 1,
                        heat = 1f,
                    };
                default:
                    return new SoldierReaction { what = SoldierDo.Nothing, men = 0, heat = 0f };
            }
        }

        /// <summary>
        /// How fast the wave plays for a given heat.
        /// </summary>
        public static float WaveSpeed(float heat) => Mathf.Lerp(0.85f, 1.5f, Mathf.Clamp01(heat));

        /// <summary>
        /// True when a man should still be aiming: never once the target is
        /// well beyond the warning distance, otherwise while the hold lasts
        /// or while the target is within the warning distance.
        /// </summary>
        public static bool StillAiming(float now, float aimUntil, float distance,
                                       float lastWarningWithin)
        {
            // With a warning distance of 10, a target past 16 is never aimed at. From 10 to 16 he
            // aims only while the hold lasts, and within 10 he aims regardless.
            if (distance > lastWarningWithin + LetGoBeyond) return false;
            return now < aimUntil || distance <= lastWarningWithin;
        }
    }
}
