/*
 * Drives a cloned humanoid model that stands in for another player's body. Make copies the model
 * under the player and strips it, and Setup finds bones and measures soles, hand props, face and
 * grips once from baked meshes of the pose the clone has at that moment. Each frame, Pose is
 * called with a time step to turn root movement and state flags into animator parameters and layer
 * weights, and OnAnimatorIK places hand goals. LateUpdate then corrects the animated pose in a
 * fixed order: straighten the spine, settle props, ground the feet, tilt the head, reach the left
 * arm. The static UseClips table and the lazily loaded reach profiles tie each action number to a
 * clip, a tip offset and a target on the face.
 */
using System.Collections.Generic;
using System.Globalization;
using Husk.Items;
using Husk.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Husk.Net
{
    /// <summary>
    /// Someone else's body: a model with Mixamo's animator on it.
    /// </summary>
    public class CharacterBody : MonoBehaviour
    {
        /// <summary>
        /// Resources path that Setup loads; without it the animator has no controller and Pose
        /// returns at once on every call.
        /// </summary>
        public const string ControllerResource = "CharacterAnimator";

        /// <summary>
        /// Gait speeds in metres per second that Pose divides the measured speed by to get the step
        /// rate.
        /// </summary>
        const float WalkSpeed = 2.4f;
        const float RunSpeed = 4.4f;
        const float CrouchSpeed = 1.2f;

        /// <summary>
        /// Hashes are computed once; the names must match the controller's parameters, and Pose
        /// checks separately whether Action exists.
        /// </summary>
        static readonly int MoveXId = Animator.StringToHash("MoveX");
        static readonly int MoveZId = Animator.StringToHash("MoveZ");
        static readonly int CrouchId = Animator.StringToHash("Crouch");
        static readonly int StepRateId = Animator.StringToHash("StepRate");
        static readonly int DownedId = Animator.StringToHash("Downed");
        static readonly int ActionId = Animator.StringToHash("Action");

        /// <summary>
        /// How far each spine bone (lowerSpine, spine, head) is tilted back to
        /// stand upright, in degrees.
        /// </summary>
        public static readonly Vector3 UprightDegrees = new Vector3(2.5f, 4.5f, 3f);

        /// <summary>
        /// Divisor in LegScale: a thigh-to-foot distance of 0.96 gives a scale of 1.2.
        /// </summary>
        public const float ReferenceLeg = 0.8f;

        // The most a leg is lifted in one frame to keep its sole above the floor.
        const float MostLift = 0.06f;

        /// <summary>
        /// The prefab passed to Make, not the instance this component sits on.
        /// </summary>
        public GameObject Model { get; private set; }

        /// <summary>
        /// Set only when both feet yield sole points; GroundFeet does nothing until then.
        /// </summary>
        bool soleMeasured;

        /// <summary>
        /// Copy of the downed flag from the last Pose call; while set, foot grounding and
        /// StandUpright are skipped.
        /// </summary>
        bool lying;

        /// <summary>
        /// Weight of the StandUpright correction; Setup sets it to 1 for one model name and 0 for
        /// all others.
        /// </summary>
        public float Bearing { get; private set; }

        /// <summary>How long this body's leg is against the clips' reference leg.</summary>
        public static float LegScale(Animator animator)
        {
            if (animator == null || !animator.isHuman)
                return 1f;
            Transform thigh = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            Transform foot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            if (thigh == null || foot == null) return 1f;
            return Mathf.Max(0.5f,
                Vector3.Distance(thigh.position, foot.position) / ReferenceLeg);
        }

        /// <summary>
        /// Null until Setup runs; every per-frame method checks it.
        /// </summary>
        public Animator Animator { get { return animator; } }

        Animator animator;
        Transform spine;
        Transform neck;
        Transform head;
        Transform lowerSpine;
        /// <summary>
        /// Root position at the previous Pose call, used to turn displacement into velocity.
        /// </summary>
        Vector3 lastPosition;
        Vector3 velocity;
        /// <summary>
        /// Crouch blend from 0 to 1, eased by Pose and fed to the animator and StandUpright.
        /// </summary>
        float crouch;
        float armWeight;
        float stepRate = 1f;
        float legScale = 1f;
        /// <summary>
        /// Head pitch in degrees, already clamped by Pose, applied in LateUpdate.
        /// </summary>
        float pitch;
        /// <summary>
        /// False until the first Pose call, which may jump straight into the downed state.
        /// </summary>
        bool started;

        /// <summary>
        /// Set by the caller and read by Pose; it has no effect while downed.
        /// </summary>
        public bool Crouching { get; set; }

        /// <summary>
        /// Static so the missing-controller warning is logged once per play session; ForgetUseReach
        /// clears it.
        /// </summary>
        static bool warned;

        /// <summary>
        /// Right-hand IK goal, weighted by armWeight in OnAnimatorIK.
        /// </summary>
        public Transform HandTarget { get; set; }

        public Transform LeftHandTarget { get; set; }

        /// <summary>
        /// Clamped to 0..1 when applied in OnAnimatorIK.
        /// </summary>
        public float LeftHandWeight { get; set; }

        public Vector3 Velocity { get { return velocity; } }
        public float ArmWeight { get { return armWeight; } }

        /// <summary>
        /// Returns null on a non-humanoid rig instead of asking the animator.
        /// </summary>
        public Transform Bone(HumanBodyBones bone)
        {
            if (animator == null || !animator.isHuman) return null;
            return animator.GetBoneTransform(bone);
        }

        /// <summary>
        /// Action number matched against UseClips; Pose treats it as 0 while downed.
        /// </summary>
        public int Action { get; set; }

        public float UseWeight { get { return useWeight; } }

        /// <summary>
        /// Index 0 is the left grip and 1 the right; an entry is null when MakeGrip could not build
        /// it.
        /// </summary>
        public Transform Grip(bool left)
        {
            return grips[left ? 0 : 1];
        }

        /// <summary>
        /// Mouth and Lamp fall back to the body root when no head bone was found.
        /// </summary>
        public Vector3 Mouth
        {
            get { return head != null ? head.TransformPoint(mouthLocal) : transform.position; }
        }

        public Vector3 Lamp
        {
            get { return head != null ? head.TransformPoint(lampLocal) : transform.position; }
        }

        /// <summary>
        /// The tip sits on the left grip, moved along its up axis by the clip's tip distance; an
        /// action with no clip gives the grip position itself.
        /// </summary>
        public Vector3 UseTip(int forAction)
        {
            int index = UseIndex(forAction);
            Transform grip = grips[0];
            if (grip == null) return transform.position;
            return index >= 0 ? grip.position + grip.up * UseClips[index].tip : grip.position;
        }

        /// <summary>
        /// For a clip that goes nowhere, or an unknown action, this returns the tip, so the gap to
        /// it is zero.
        /// </summary>
        public Vector3 UseTarget(int forAction)
        {
            int index = UseIndex(forAction);
            if (index < 0 || UseClips[index].goesTo == UseGoesTo.Nothing)
                return UseTip(forAction);
            return UseClips[index].goesTo == UseGoesTo.Lamp ? Lamp : Mouth;
        }

        /// <summary>
        /// tip is metres along the grip's up axis; headBack, headPerTilt and headDown are degrees
        /// used by UseHead; look makes the head bow toward the hand instead.
        /// </summary>
        public struct UseClip
        {
            public int action;
            public string clip;
            public float tip;
            public UseGoesTo goesTo;
            public float headBack;
            public float headPerTilt;
            public float headDown;
            public bool look;
        }

        public enum UseGoesTo { Nothing, Mouth, Lamp }

        /// <summary>
        /// Order matters only for lookup: UseIndex returns the first entry with a matching action.
        /// </summary>
        public static readonly UseClip[] UseClips = new[]
        {
            new UseClip { action = (int)PlayerAction.Smoking,          clip = "UseSmoke",     tip = 0.07f, goesTo = UseGoesTo.Mouth,
                          headBack = 2f },
            new UseClip { action = (int)PlayerAction.Drinking,         clip = "UseDrink",     tip = 0.16f, goesTo = UseGoesTo.Mouth,
                          headPerTilt = 0.62f },
            new UseClip { action = (int)PlayerAction.MedKit,           clip = "UseMedKit",    look = true },
            new UseClip { action = (int)PlayerAction.Eating,           clip = "UseEat",       tip = 0.07f, goesTo = UseGoesTo.Mouth,
                          headBack = 2f, headPerTilt = 0.18f },
            new UseClip { action = (int)PlayerAction.DrinkingWater,    clip = "UseWater",     tip = 0.11f, goesTo = UseGoesTo.Mouth,
                          headPerTilt = 0.5f },
            new UseClip { action = (int)PlayerAction.Inhaler,          clip = "UseInhaler",   tip = 0.05f, goesTo = UseGoesTo.Mouth,
                          headBack = 9f },
            new UseClip { action = (int)PlayerAction.LoadingBatteries, clip = "UseBatteries", look = true },
            new UseClip { action = (int)PlayerAction.FuellingLamp,     clip = "UseLampFuel",  tip = 0.12f, goesTo = UseGoesTo.Lamp,
                          headDown = 13f },
        };

        /// <summary>
        /// Null when the clip has no loaded reach profile.
        /// </summary>
        static float[] UseReachOf(string clip)
        {
            float[] profile;
            return UseReaches.TryGetValue(clip, out profile) ? profile : null;
        }

        /// <summary>
        /// Samples the profile evenly over one wrapped cycle of normalized time. With 5 values and
        /// t = 0.3, g = 1.2, so it lerps 20% from profile[1] to profile[2]; t = 1 wraps to
        /// profile[0]. Fewer than two samples gives -1.
        /// </summary>
        public static float UseReachAt(string clip, float t)
        {
            float[] profile = UseReachOf(clip);
            if (profile == null || profile.Length < 2) return -1f;
            float g = Mathf.Repeat(t, 1f) * (profile.Length - 1);
            int i = Mathf.Min((int)g, profile.Length - 2);
            return Mathf.Lerp(profile[i], profile[i + 1], g - i);
        }

        /// <summary>
        /// Smallest reach in the profile, or -1 when the clip has none.
        /// </summary>
        public static float UseReachLeast(string clip)
        {
            float[] profile = UseReachOf(clip);
            if (profile == null) return -1f;
            float least = float.MaxValue;
            foreach (float v in profile) least = Mathf.Min(least, v);
            return least;
        }

        /// <summary>
        /// Linear search over the small table; -1 means the action has no use clip.
        /// </summary>
        public static int UseIndex(int action)
        {
            for (int i = 0; i < UseClips.Length; i++)
                if (UseClips[i].action == action) return i;
            return -1;
        }

        // Play mode's domain survives between runs, static values along with it.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ForgetUseReach()
        {
            // Forces UseReaches to load the text asset again on its next access.
            useReach = null;
            warned = false;
        }

        /// <summary>
        /// Cache of clip name to reach samples; null means not loaded yet.
        /// </summary>
        static Dictionary<string, float[]> useReach;

        /// <summary>
        /// Loaded once per session from a text asset whose lines read as a clip name followed by
        /// space-separated numbers. Lines with fewer than three fields or starting with # are
        /// skipped, a single field that fails to parse drops the whole line, and a later line for
        /// the same clip replaces an earlier one. A missing asset leaves an empty dictionary that
        /// is not retried.
        /// </summary>
        static Dictionary<string, float[]> UseReaches
        {
            get
            {
                if (useReach == null)
                {
                    useReach = new Dictionary<string, float[]>();
                    var text = Resources.Load<TextAsset>("UseReach");
                    if (text != null)
                    {
                        foreach (string line in text.text.Split('\n'))
                        {
                            string[] f = line.Trim().Split(' ');
                            if (f.Length < 3 || f[0].StartsWith("#")) continue;
                            var profile = new float[f.Length - 1];
                            bool whole = true;
                            for (int i = 1; i < f.Length; i++)
                                whole &= float.TryParse(f[i],
                                    NumberStyles.Float, CultureInfo.InvariantCulture,
                                    out profile[i - 1]);
                            if (whole) useReach[f[0]] = profile;
                        }
                    }
                }
                return useReach;
            }
        }

        /// <summary>
        /// Fractions of forearm length used by MakeGrip: a 0.25 m forearm puts the grip 0.0675 m
        /// past the wrist and 0.025 m inward.
        /// </summary>
        public const float GripAlong = 0.27f;
        public const float GripIn = 0.1f;

        /// <summary>
        /// Offsets, in metres up and back in body space, added to a HeadlampLight position in
        /// MeasureFace.
        /// </summary>
        public const float LampFillerUp = 0.045f;
        public const float LampFillerBack = 0.035f;

        Transform leftUpper;
        Transform leftFore;
        Transform leftHand;
        Vector3 mouthLocal;
        Vector3 lampLocal;
        bool actionChecked;
        bool hasAction;
        /// <summary>
        /// Animator layer holding the use clips; layer 1 is the lit-arm layer set in Pose.
        /// </summary>
        public const int UseLayer = 2;
        /// <summary>
        /// Distance the left-hand IK goal is pulled from its target toward the shoulder.
        /// </summary>
        public const float SprayWristBack = 0.075f;
        /// <summary>
        /// Kept at the last use clip while useWeight fades out, so head and arm still follow it
        /// during the blend-out.
        /// </summary>
        int doingIndex = -1;
        float useWeight;
        readonly Transform[] grips = new Transform[2];

        /// <summary>
        /// Per-side arrays below use index 0 for left and 1 for right.
        /// </summary>
        readonly Transform[] props = new Transform[2];
        readonly Transform[] propHands = new Transform[2];
        /// <summary>
        /// Prop rotation relative to the body root's rotation, captured in Setup.
        /// </summary>
        readonly Quaternion[] propRest = new Quaternion[2];
        readonly Vector3[] propLocalStart = new Vector3[2];
        /// <summary>
        /// Eight bounding-box corners in the prop's own space; null when no vertex was found to
        /// follow the prop.
        /// </summary>
        readonly Vector3[][] propCorners = new Vector3[2][];
        readonly bool[] propSideways = new bool[2];
        readonly Transform[] feet = new Transform[2];
        readonly Transform[] thighs = new Transform[2];
        readonly Transform[] shins = new Transform[2];
        /// <summary>
        /// Sole points in each foot bone's local space; soleReach is the farthest of them from the
        /// foot bone, used to skip feet that cannot touch the floor.
        /// </summary>
        readonly Vector3[][] sole = new Vector3[2][];
        readonly float[] soleReach = new float[2];

        /// <summary>
        /// Returns null for a null model. The clone sits at the player's origin with its colliders
        /// removed (deferred in play mode, immediate in the editor) and shadows off, and skinned
        /// meshes keep updating off screen. Model is assigned before Setup because Setup reads its
        /// name.
        /// </summary>
        public static CharacterBody Make(Transform player, GameObject model)
        {
            if (model == null) return null;
            GameObject body = Instantiate(model, player);
            body.name = "Character Body";
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            foreach (Collider collider in body.GetComponentsInChildren<Collider>())
            {
                if (Application.isPlaying) Destroy(collider);
                else DestroyImmediate(collider);
            }
            foreach (Renderer shown in body.GetComponentsInChildren<Renderer>())
            {
                shown.shadowCastingMode = ShadowCastingMode.Off;
                var skinned = shown as SkinnedMeshRenderer;
                if (skinned != null) skinned.updateWhenOffscreen = true;
            }
            if (body.GetComponent<BodyLighting>() == null)
                body.AddComponent<BodyLighting>();
            CharacterBody character = body.AddComponent<CharacterBody>();
            character.Model = model;
            character.Setup();
            return character;
        }

        /// <summary>
        /// Bone lookup and every measurement run here, on the clone's pose at this moment. A
        /// non-humanoid rig only gets lastPosition set, which leaves props, feet, grips, face and
        /// IK reaching inactive.
        /// </summary>
        void Setup()
        {
            animator = GetComponent<Animator>();
            if (animator == null) animator = gameObject.AddComponent<Animator>();
            var controller = Resources.Load<RuntimeAnimatorController>(ControllerResource);
            if (controller == null && !warned)
            {
                warned = true;
                Debug.LogWarning("[HUSK] Resources/CharacterAnimator is missing: other players will stand still. Run Tools > HUSK > Build Co-op.");
            }
            animator.runtimeAnimatorController = controller;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            if (animator.isHuman)
            {
                legScale = LegScale(animator);
                // Prefers the upper chest and falls back to the chest on rigs without one.
                spine = animator.GetBoneTransform(HumanBodyBones.UpperChest)
                    ?? animator.GetBoneTransform(HumanBodyBones.Chest);
                lowerSpine = animator.GetBoneTransform(HumanBodyBones.Spine);
                Bearing = Model != null && Model.name == "logan" ? 1f : 0f;
                neck = animator.GetBoneTransform(HumanBodyBones.Neck);
                head = animator.GetBoneTransform(HumanBodyBones.Head);
                string[] propNames = { "LeftHandProp", "RightHandProp" };
                for (int i = 0; i < 2; i++)
                {
                    props[i] = FindDeep(transform, propNames[i]);
                    propHands[i] = animator.GetBoneTransform(i == 0 ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                    if (props[i] != null)
                    {
                        // Stored relative to the body so SettleProps can restore the prop's rest
                        // after the body turns.
                        propRest[i] = Quaternion.Inverse(transform.rotation) * props[i].rotation;
                        propLocalStart[i] = props[i].localPosition;
                        MeasureProp(i);
                    }
                }
                MeasureSoles();
                leftUpper = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                leftFore = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                for (int i = 0; i < 2; i++)
                    grips[i] = MakeGrip(i);
                MeasureFace();
            }
            lastPosition = transform.position;
        }

        /// <summary>
        /// Builds a grip frame parented to the hand so it follows the animation. along runs from
        /// forearm to hand; inward is the body's side direction pointing toward the midline, made
        /// perpendicular to along; up is their cross product flipped to face the body's front. The
        /// grip's forward is inward and its up is that up. Returns null if bones are missing or the
        /// forearm is shorter than 1 cm.
        /// </summary>
        Transform MakeGrip(int i)
        {
            Transform hand = animator.GetBoneTransform(i == 0 ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            Transform fore = animator.GetBoneTransform(i == 0 ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            if (hand == null || fore == null) return null;
            Vector3 along = hand.position - fore.position;
            float length = along.magnitude;
            if (length < 0.01f) return null;
            along /= length;
            Vector3 inward = Vector3.ProjectOnPlane(i == 0 ? transform.right : -transform.right, along).normalized;
            Vector3 up = Vector3.Cross(inward, along).normalized;
            if (Vector3.Dot(up, transform.forward) < 0f) up = -up;
            Transform grip = new GameObject(i == 0 ? "LeftHandGrip" : "RightHandGrip").transform;
            grip.SetParent(hand, false);
            grip.position = hand.position + along * (GripAlong * length) + inward * (GripIn * length);
            grip.rotation = Quaternion.LookRotation(inward, up);
            return grip;
        }

        /// <summary>
        /// Finds a mouth point and a lamp point and stores both in head space so they follow the
        /// head. Vertices from every baked skinned mesh are kept only inside a thin slab on the
        /// head's centre line, above and in front of the head bone. If no nose or lip point is
        /// found, the preset mouth offset stays.
        /// </summary>
        void MeasureFace()
        {
            if (head == null) return;
            Vector3 headAt = transform.InverseTransformPoint(head.position);
            Vector3 mouth = headAt + new Vector3(0f, 0.083f, 0.1f);
            var face = new List<Vector3>();
            var baked = new Mesh();
            foreach (SkinnedMeshRenderer skin in GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                skin.BakeMesh(baked);
                foreach (Vector3 v in baked.vertices)
                {
                    // Vertex moved into body space, then made relative to the head bone.
                    Vector3 p = transform.InverseTransformPoint(skin.transform.TransformPoint(v)) - headAt;
                    if (Mathf.Abs(p.x) < 0.012f && p.y > 0.02f && p.y < 0.16f && p.z > 0.04f && p.z < 0.2f)
                        face.Add(p);
                }
            }
            if (Application.isPlaying) Destroy(baked);
            else DestroyImmediate(baked);

            // The nose is the face's foremost point; the lips are the foremost just below it.
            float noseZ = float.MinValue;
            float noseY = 0f;
            foreach (Vector3 p in face)
            {
                if (p.y > 0.09f && p.y < 0.15f && p.z > noseZ)
                {
                    noseZ = p.z;
                    noseY = p.y;
                }
            }
            if (noseZ > float.MinValue)
            {
                float lipZ = float.MinValue;
                foreach (Vector3 p in face)
                {
                    if (p.y > noseY - 0.045f && p.y < noseY - 0.022f && p.z > lipZ)
                    {
                        lipZ = p.z;
                        mouth = headAt + p;
                    }
                }
            }
            // Converted from body space to head-local space for use by the Mouth property.
            mouthLocal = head.InverseTransformPoint(transform.TransformPoint(mouth));
            Transform light = FindDeep(transform, "HeadlampLight");
            // Without a HeadlampLight object, a preset offset from the head bone is used.
            Vector3 lamp = light != null
                ? transform.InverseTransformPoint(light.position) + new Vector3(0f, LampFillerUp, -LampFillerBack)
                : headAt + new Vector3(0f, 0.255f, 0.115f);
            lampLocal = head.InverseTransformPoint(transform.TransformPoint(lamp));
        }

        /// <summary>
        /// Finds the prop's mesh by baking each skinned mesh twice, the second time with the prop
        /// moved one metre right; vertices skinned to it move, the rest do not. The moved vertices
        /// give a box in prop space for floor checks and a box in body space for the sideways test.
        /// The prop is put back after each bake.
        /// </summary>
        void MeasureProp(int i)
        {
            Transform prop = props[i];
            Vector3 at = prop.position;
            var still = new Mesh();
            var moved = new Mesh();
            Vector3 least = Vector3.one * float.MaxValue;
            Vector3 most = Vector3.one * float.MinValue;
            Vector3 bodyLeast = least;
            Vector3 bodyMost = most;
            foreach (SkinnedMeshRenderer skin in GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                skin.BakeMesh(still);
                prop.position = at + Vector3.right;
                skin.BakeMesh(moved);
                prop.position = at;
                Vector3[] before = still.vertices;
                Vector3[] after = moved.vertices;
                for (int v = 0; v < before.Length && v < after.Length; v++)
                {
                    Vector3 world = skin.transform.TransformPoint(before[v]);
                    // Only vertices that moved along with the prop belong to it.
                    if ((skin.transform.TransformPoint(after[v]) - world).sqrMagnitude < 0.25f) continue;
                    Vector3 local = prop.InverseTransformPoint(world);
                    Vector3 body = transform.InverseTransformPoint(world);
                    least = Vector3.Min(least, local);
                    most = Vector3.Max(most, local);
                    bodyLeast = Vector3.Min(bodyLeast, body);
                    bodyMost = Vector3.Max(bodyMost, body);
                }
            }
            if (Application.isPlaying)
            {
                Destroy(still);
                Destroy(moved);
            }
            else
            {
                DestroyImmediate(still);
                DestroyImmediate(moved);
            }
            // No vertex moved, so the minimum is still above the maximum; corners stay null and
            // SettleProps skips the floor check.
            if (least.x > most.x) return;
            propCorners[i] = new Vector3[8];
            for (int c = 0; c < 8; c++)
            {
                // Bit 0 picks x, bit 1 picks y and bit 2 picks z, so c = 5 is (most.x, least.y,
                // most.z).
                propCorners[i][c] = new Vector3(
                    (c & 1) == 0 ? least.x : most.x,
                    (c & 2) == 0 ? least.y : most.y,
                    (c & 4) == 0 ? least.z : most.z);
            }
            Vector3 size = bodyMost - bodyLeast;
            // Flat in body space: a box 0.05 tall and 0.2 long counts as sideways because 0.05 <
            // 0.18.
            propSideways[i] = size.y < Mathf.Max(size.x, size.z) * 0.9f;
        }

        /// <summary>
        /// Collects vertices in a box around each foot bone: within 0.12 sideways, 0.35 forward or
        /// back, and no more than 0.02 above the bone. It finds each foot's lowest point, keeps
        /// points within 3 cm of it, and merges points on a 5 mm grid. A vertex may land in both
        /// feet's lists. If a foot keeps no points the method returns with soleMeasured still
        /// false.
        /// </summary>
        void MeasureSoles()
        {
            feet[0] = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            feet[1] = animator.GetBoneTransform(HumanBodyBones.RightFoot);
            thighs[0] = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            thighs[1] = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            shins[0] = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            shins[1] = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            if (feet[0] == null || feet[1] == null) return;

            var baked = new Mesh();
            float[] lowest = { float.MaxValue, float.MaxValue };
            var near = new[] { new List<Vector3>(), new List<Vector3>() };
            foreach (SkinnedMeshRenderer skin in GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                skin.BakeMesh(baked);
                foreach (Vector3 v in baked.vertices)
                {
                    Vector3 p = transform.InverseTransformPoint(skin.transform.TransformPoint(v));
                    for (int f = 0; f < 2; f++)
                    {
                        Vector3 foot = transform.InverseTransformPoint(feet[f].position);
                        if (Mathf.Abs(p.x - foot.x) > 0.12f || p.y > foot.y + 0.02f || Mathf.Abs(p.z - foot.z) > 0.35f)
                            continue;
                        near[f].Add(p);
                        lowest[f] = Mathf.Min(lowest[f], p.y);
                    }
                }
            }
            if (Application.isPlaying) Destroy(baked);
            else DestroyImmediate(baked);

            for (int f = 0; f < 2; f++)
            {
                var unique = new Dictionary<Vector3Int, Vector3>();
                foreach (Vector3 p in near[f])
                {
                    if (!(p.y > lowest[f] + 0.03f))
                        unique[Vector3Int.RoundToInt(p * 200f)] = p;
                }
                if (unique.Count == 0) return;
                sole[f] = new Vector3[unique.Count];
                int n = 0;
                soleReach[f] = 0f;
                foreach (Vector3 p in unique.Values)
                {
                    Vector3 world = transform.TransformPoint(p);
                    sole[f][n++] = feet[f].InverseTransformPoint(world);
                    soleReach[f] = Mathf.Max(soleReach[f], (world - feet[f].position).magnitude);
                }
            }
            soleMeasured = true;
        }

        /// <summary>
        /// Treats the body root's height as the floor. Each foot is first turned to reduce how far
        /// its sole sinks, and any remaining depth is removed by lifting the leg, capped per frame:
        /// a 0.1 m dip after turning lifts only 0.06 m.
        /// </summary>
        public void GroundFeet()
        {
            if (!soleMeasured || lying) return;
            float floor = transform.position.y;
            for (int f = 0; f < 2; f++)
            {
                // Even the farthest sole point cannot reach below the floor, so this foot is left
                // alone.
                if (feet[f].position.y - soleReach[f] > floor) continue;
                Vector3 lowest;
                float dip = Dip(f, floor, out lowest);
                if (dip <= 0f) continue;
                TurnFoot(f, floor, lowest, dip);
                dip = Dip(f, floor, out lowest);
                if (dip > 0f) LiftLeg(f, Mathf.Min(dip, MostLift));
            }
        }

        /// <summary>
        /// Returns how far the deepest sole point lies below the floor and where it is; 0 with
        /// lowest at zero when nothing is below.
        /// </summary>
        float Dip(int i, float floor, out Vector3 lowest)
        {
            Matrix4x4 toWorld = feet[i].localToWorldMatrix;
            float deepest = 0f;
            lowest = Vector3.zero;
            foreach (Vector3 point in sole[i])
            {
                Vector3 world = toWorld.MultiplyPoint3x4(point);
                if (floor - world.y > deepest)
                {
                    deepest = floor - world.y;
                    lowest = world;
                }
            }
            return deepest;
        }

        /// <summary>
        /// Rotates the foot about the horizontal axis perpendicular to the ankle-to-lowest-point
        /// line. full is the angle that would bring that point to floor height. It tries 25, 50, 75
        /// and 100% of it and keeps the one with least dip; an attempt must beat the best so far by
        /// 0.1 mm, otherwise the foot returns to its start rotation. A point straight below the
        /// ankle gives no axis and is skipped.
        /// </summary>
        void TurnFoot(int i, float floor, Vector3 lowest, float dip)
        {
            Transform foot = feet[i];
            Vector3 at = foot.position;
            Vector3 reach = lowest - at;
            float length = reach.magnitude;
            Vector3 axis = Vector3.Cross(reach, Vector3.up);
            if (length < 0.01f || axis.sqrMagnitude < 1e-6f) return;
            axis.Normalize();
            float now = Mathf.Asin(Mathf.Clamp(reach.y / length, -1f, 1f));
            float full = (Mathf.Asin(Mathf.Clamp((floor - at.y) / length, -1f, 1f)) - now) * Mathf.Rad2Deg;
            Quaternion start = foot.rotation;
            float best = 0f;
            float bestDip = dip;
            for (int step = 1; step <= 4; step++)
            {
                float angle = full * step / 4f;
                foot.rotation = Quaternion.AngleAxis(angle, axis) * start;
                float d = Dip(i, floor, out _);
                if (d < bestDip - 0.0001f)
                {
                    bestDip = d;
                    best = angle;
                }
            }
            foot.rotation = Quaternion.AngleAxis(best, axis) * start;
        }

        /// <summary>
        /// Two-bone solve for raising the ankle. The law of cosines gives the knee angle for the
        /// hip-to-target span, clamped to what the two segments can reach; the shin is turned by
        /// the difference, then the thigh swings the ankle onto the target. With both segments 0.45
        /// and a span of 0.8, cos is about -0.58, so wanted is about 54.5 degrees of bend. The
        /// foot's world rotation is restored so TurnFoot's result stays.
        /// </summary>
        void LiftLeg(int i, float lift)
        {
            Transform thigh = thighs[i];
            Transform shin = shins[i];
            Transform foot = feet[i];
            if (thigh == null || shin == null) return;
            Quaternion footRotation = foot.rotation;
            Vector3 hip = thigh.position;
            Vector3 knee = shin.position;
            Vector3 ankle = foot.position;
            Vector3 target = ankle + Vector3.up * lift;
            float upperLength = (knee - hip).magnitude;
            float lowerLength = (ankle - knee).magnitude;
            if (upperLength < 0.01f || lowerLength < 0.01f) return;
            float span = Mathf.Clamp((target - hip).magnitude,
                Mathf.Abs(upperLength - lowerLength) + 0.001f, upperLength + lowerLength - 0.001f);
            Vector3 upper = knee - hip;
            Vector3 lower = ankle - knee;
            float bend = Vector3.Angle(upper, lower);
            // A nearly straight leg gives an unreliable cross product, so the body's right axis is
            // used as the knee axis.
            Vector3 axis = bend < 5f ? transform.right : Vector3.Cross(upper, lower).normalized;
            float cos = (upperLength * upperLength + lowerLength * lowerLength - span * span) / (2f * upperLength * lowerLength);
            float wanted = 180f - Mathf.Acos(Mathf.Clamp(cos, -1f, 1f)) * Mathf.Rad2Deg;
            shin.rotation = Quaternion.AngleAxis(wanted - bend, axis) * shin.rotation;
            thigh.rotation = Quaternion.FromToRotation(foot.position - hip, target - hip) * thigh.rotation;
            foot.rotation = footRotation;
        }

        /// <summary>
        /// Searches inactive objects too, including root itself, and returns the first match in
        /// hierarchy order.
        /// </summary>
        static Transform FindDeep(Transform root, string name)
        {
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
                if (child.name == name) return child;
            return null;
        }

        /// <summary>
        /// Tips each prop toward flat as its hand nears the floor. A hand 0.45 m above the root
        /// gives none and 0.18 m gives full; 0.315 m gives half. Sideways props roll about the
        /// body's forward axis, others pitch about its right axis. The local position is reset
        /// first so each frame starts from the original offset before any lift clears the floor.
        /// </summary>
        public void SettleProps()
        {
            for (int i = 0; i < 2; i++)
            {
                if (props[i] == null || propHands[i] == null) continue;
                Quaternion rest = transform.rotation * propRest[i];
                float handHeight = propHands[i].position.y - transform.position.y;
                float down = Mathf.InverseLerp(0.45f, 0.18f, handHeight);
                Quaternion flat = propSideways[i]
                    ? Quaternion.AngleAxis(i == 0 ? -90f : 90f, transform.forward) * rest
                    : Quaternion.AngleAxis(-90f, transform.right) * rest;
                props[i].localPosition = propLocalStart[i];
                props[i].rotation = Quaternion.Slerp(rest, flat, down);
                if (propCorners[i] == null) continue;
                float floor = transform.position.y;
                float lowest = float.MaxValue;
                foreach (Vector3 corner in propCorners[i])
                    lowest = Mathf.Min(lowest, props[i].TransformPoint(corner).y);
                if (lowest < floor)
                    props[i].position += Vector3.up * (floor - lowest);
            }
        }

        /// <summary>
        /// Velocity is root displacement per second in body space, horizontal only; more than 12
        /// m/s is taken as a jump and counts as zero. Smoothing with rate 12 moves about 18% toward
        /// the new value at 60 frames per second. Step rate: at 3 m/s the gait is 3 and the rate is
        /// 1; at 1.5 m/s the gait is 2.4 and 0.625 clamps to 0.8; then it is divided by legScale,
        /// so 1 becomes 0.83 at scale 1.2. Below 0.5 m/s the rate is 1.
        /// </summary>
        public void Pose(float headPitch, bool lit, bool downed, float dt)
        {
            if (dt <= 0f || animator == null || animator.runtimeAnimatorController == null) return;
            Vector3 moved = transform.position - lastPosition;
            lastPosition = transform.position;
            Vector3 local = transform.InverseTransformDirection(moved) / dt;
            local.y = 0f;
            if (local.magnitude > 12f) local = Vector3.zero;
            velocity = Vector3.Lerp(velocity, local, 1f - Mathf.Exp(-12f * dt));
            float speed = velocity.magnitude;
            crouch = Mathf.MoveTowards(crouch, Crouching && !downed ? 1f : 0f, dt * 6f);
            float gait = crouch > 0.5f ? CrouchSpeed : Mathf.Clamp(speed, WalkSpeed, RunSpeed);
            stepRate = speed > 0.5f ? Mathf.Clamp(speed / gait, 0.8f, 1.25f) / legScale : 1f;
            animator.SetFloat(MoveXId, velocity.x);
            animator.SetFloat(MoveZId, velocity.z);
            animator.SetFloat(CrouchId, crouch);
            animator.SetFloat(StepRateId, stepRate);
            if (!started)
            {
                started = true;
                // A body first posed while downed starts in the Downed state at time 0 instead of
                // transitioning into it.
                if (downed) animator.Play("Downed", 0, 0f);
            }
            animator.SetBool(DownedId, downed);
            lying = downed;
            // Eases to 1 at 5 per second while lit and not downed; drives layer 1 and the
            // right-hand IK weight.
            armWeight = Mathf.MoveTowards(armWeight, lit && !downed ? 1f : 0f, dt * 5f);
            animator.SetLayerWeight(1, armWeight);
            // Clamped to -40..50 degrees and cut to 40% while downed.
            pitch = Mathf.Clamp(headPitch, -40f, 50f) * (downed ? 0.4f : 1f);

            int doing = downed ? 0 : Action;
            // The parameter list is read once the animator is initialized; without an Action
            // parameter neither the integer nor the use layer weight is ever set.
            if (!actionChecked && animator.isInitialized)
            {
                actionChecked = true;
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                    if (parameter.nameHash == ActionId) hasAction = true;
            }
            int index = UseIndex(doing);
            // doingIndex keeps the last clip while useWeight falls at 4 per second, so a blend-out
            // takes 0.25 s.
            if (index >= 0) doingIndex = index;
            useWeight = Mathf.MoveTowards(useWeight, index >= 0 ? 1f : 0f, dt * 4f);
            if (useWeight <= 0f) doingIndex = -1;
            if (hasAction)
            {
                animator.SetInteger(ActionId, index >= 0 ? doing : 0);
                animator.SetLayerWeight(UseLayer, useWeight);
            }
        }

        /// <summary>
        /// Applies the current action at full weight at once, with no look pitch, and reaches for
        /// the given clip time; a negative time falls back to closing the gap by distance.
        /// </summary>
        public void FollowUse(float clipTime)
        {
            doingIndex = UseIndex(Action);
            useWeight = doingIndex >= 0 ? 1f : 0f;
            TiltHead(0f, UseHead());
            ReachForUse(clipTime);
        }

        /// <summary>
        /// Matches a state whose short name hash equals the clip name, on the current state and
        /// then on the next one during a transition. Returns the time wrapped to 0..1, or -1 when
        /// neither matches.
        /// </summary>
        float UseClipTime(UseClip use)
        {
            if (!hasAction || !animator.isInitialized) return -1f;
            int hash = Animator.StringToHash(use.clip);
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(UseLayer);
            if (state.shortNameHash == hash) return Mathf.Repeat(state.normalizedTime, 1f);
            if (animator.IsInTransition(UseLayer))
            {
                AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(UseLayer);
                if (next.shortNameHash == hash) return Mathf.Repeat(next.normalizedTime, 1f);
            }
            return -1f;
        }

        /// <summary>
        /// Returns bow degrees for TiltHead: positive bows forward, negative tips back. A look clip
        /// bows toward the hand at 75% of its angle below a point just above the head bone, clamped
        /// to 0..40. A lamp clip bows by headDown scaled by Near. A mouth clip tips back by
        /// headBack plus headPerTilt per degree the grip's up axis points below horizontal:
        /// drinking with a 30 degree tilt gives about -18.6 times Near.
        /// </summary>
        float UseHead()
        {
            if (doingIndex < 0 || useWeight <= 0f || head == null || grips[0] == null) return 0f;
            UseClip use = UseClips[doingIndex];
            Transform grip = grips[0];
            if (use.look)
            {
                Vector3 toHand = grip.position - (head.position + transform.up * 0.11f);
                float down = Mathf.Atan2(-Vector3.Dot(toHand, transform.up),
                    Vector3.ProjectOnPlane(toHand, transform.up).magnitude) * Mathf.Rad2Deg;
                return Mathf.Clamp(down * 0.75f, 0f, 40f) * useWeight;
            }
            if (use.goesTo == UseGoesTo.Nothing) return 0f;
            float near = Near(use, 0.2f, 0.06f);
            if (use.goesTo == UseGoesTo.Lamp) return use.headDown * near;
            float tilt = Mathf.Asin(Mathf.Clamp(-Vector3.Dot(grip.up, transform.up), -1f, 1f)) * Mathf.Rad2Deg;
            return -(use.headBack + use.headPerTilt * Mathf.Max(0f, tilt)) * near;
        }

        /// <summary>
        /// Returns 0 when the tip is at least far from the target and 1 when within close, eased by
        /// SmoothStep and scaled by useWeight. With 0.2 and 0.06, a distance of 0.13 gives 0.5.
        /// </summary>
        float Near(UseClip use, float far, float close)
        {
            float distance = Vector3.Distance(UseTip(use.action), use.goesTo == UseGoesTo.Lamp ? Lamp : Mouth);
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(far, close, distance)) * useWeight;
        }

        /// <summary>
        /// Moves the left hand so the tip approaches the mouth or lamp. With a reach profile, reach
        /// is the distance the clip should leave at time t: share = 1 - reach / gap, so a 0.1 gap
        /// and 0.04 reach move the hand 0.06. Without a profile the share comes from Near. The move
        /// is capped at 0.15 m. It stops when Action no longer matches the fading clip.
        /// </summary>
        void ReachForUse(float t)
        {
            if (doingIndex < 0 || useWeight <= 0f || UseIndex(Action) != doingIndex) return;
            if (leftUpper == null || leftFore == null || leftHand == null || grips[0] == null) return;
            UseClip use = UseClips[doingIndex];
            if (use.goesTo == UseGoesTo.Nothing) return;
            Vector3 target = UseTarget(use.action);
            Vector3 tip = UseTip(use.action);
            float gap = Vector3.Distance(target, tip);
            float reach = t >= 0f ? UseReachAt(use.clip, t) : -1f;
            float share = reach >= 0f
                ? (gap > reach + 0.002f ? 1f - reach / gap : 0f)
                : Near(use, 0.12f, 0.07f);
            share *= useWeight;
            if (share <= 0f) return;
            ReachArm(leftUpper, leftFore, leftHand,
                leftHand.position + Vector3.ClampMagnitude((target - tip) * share, 0.15f));
        }

        /// <summary>
        /// Same law-of-cosines solve as LiftLeg, but the elbow only bends when it is already bent
        /// by more than 1 degree, since a straight arm gives no axis. The wrist's world rotation is
        /// restored afterward.
        /// </summary>
        static void ReachArm(Transform upper, Transform fore, Transform wristBone, Vector3 target)
        {
            Quaternion wristRotation = wristBone.rotation;
            Vector3 shoulder = upper.position;
            Vector3 elbow = fore.position;
            Vector3 wrist = wristBone.position;
            float upperLength = (elbow - shoulder).magnitude;
            float foreLength = (wrist - elbow).magnitude;
            if (upperLength < 0.01f || foreLength < 0.01f) return;
            float span = Mathf.Clamp((target - shoulder).magnitude,
                Mathf.Abs(upperLength - foreLength) + 0.001f, upperLength + foreLength - 0.001f);
            Vector3 upperArm = elbow - shoulder;
            Vector3 foreArm = wrist - elbow;
            float bend = Vector3.Angle(upperArm, foreArm);
            if (bend > 1f)
            {
                Vector3 axis = Vector3.Cross(upperArm, foreArm).normalized;
                float cos = (upperLength * upperLength + foreLength * foreLength - span * span) / (2f * upperLength * foreLength);
                float wanted = 180f - Mathf.Acos(Mathf.Clamp(cos, -1f, 1f)) * Mathf.Rad2Deg;
                fore.rotation = Quaternion.AngleAxis(wanted - bend, axis) * fore.rotation;
            }
            upper.rotation = Quaternion.FromToRotation(wristBone.position - shoulder, target - shoulder) * upper.rotation;
            wristBone.rotation = wristRotation;
        }

        /// <summary>
        /// Spreads look pitch over spine, neck and head at 15, 25 and 60%, and bow over neck and
        /// head at 35 and 65%; near-zero input does nothing.
        /// </summary>
        void TiltHead(float look, float bow)
        {
            if (Mathf.Abs(look) < 0.01f && Mathf.Abs(bow) < 0.01f) return;
            Vector3 axis = transform.right;
            Tilt(spine, look * 0.15f, axis);
            Tilt(neck, look * 0.25f + bow * 0.35f, axis);
            Tilt(head, look * 0.6f + bow * 0.65f, axis);
        }

        /// <summary>
        /// Only the base layer sets goals. The right hand follows HandTarget at armWeight. The left
        /// goal sits SprayWristBack short of its target along the line to the shoulder, or behind
        /// it when no shoulder bone exists.
        /// </summary>
        void OnAnimatorIK(int layer)
        {
            if (layer != 0 || animator == null) return;
            float right = HandTarget != null ? armWeight : 0f;
            animator.SetIKPositionWeight(AvatarIKGoal.RightHand, right);
            if (right > 0f)
                animator.SetIKPosition(AvatarIKGoal.RightHand, HandTarget.position);
            float left = LeftHandTarget != null ? Mathf.Clamp01(LeftHandWeight) : 0f;
            animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, left);
            if (left > 0f)
            {
                Transform shoulder = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                Vector3 at = LeftHandTarget.position;
                Vector3 back = shoulder != null ? (shoulder.position - at).normalized : -transform.forward;
                animator.SetIKPosition(AvatarIKGoal.LeftHand, at + back * SprayWristBack);
            }
        }

        /// <summary>
        /// Order matters: the spine is straightened before head tilt adds to it, props and feet are
        /// settled on the animated pose, and the reach runs last because it reads the grip and the
        /// tilted head's mouth or lamp.
        /// </summary>
        void LateUpdate()
        {
            if (animator == null) return;
            StandUpright();
            SettleProps();
            GroundFeet();
            TiltHead(pitch, UseHead());
            ReachForUse(doingIndex >= 0 ? UseClipTime(UseClips[doingIndex]) : -1f);
        }

        /// <summary>
        /// The correction fades with crouch: at crouch 0.5 and Bearing 1 the lower spine turns back
        /// 1.25 degrees, the spine 2.25 and the head 0.75.
        /// </summary>
        void StandUpright()
        {
            if (Bearing <= 0f || lying) return;
            float amount = Bearing * (1f - crouch);
            if (amount <= 0f) return;
            Vector3 axis = transform.right;
            Tilt(lowerSpine, -UprightDegrees.x * amount, axis);
            Tilt(spine, -UprightDegrees.y * amount, axis);
            Tilt(head, -UprightDegrees.z * amount * 0.5f, axis);
        }

        /// <summary>
        /// Rotates in world space about the given axis; a missing bone is ignored.
        /// </summary>
        static void Tilt(Transform bone, float degrees, Vector3 axis)
        {
            if (bone != null)
                bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
        }
    }
}
