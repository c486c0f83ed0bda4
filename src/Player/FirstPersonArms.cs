using Husk.Items;
using Husk.Lighter;
using Husk.Net;
using Husk.World;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Husk.Player
{
    /// <summary>
    /// The arms the player sees. A pair of hands and the sleeves above them, aligned with the view.
    ///
    /// Not another copy of the character laid over a body he has no part of. The model is a few
    /// pieces: hands, and a stub of sleeve at the cuff that says where each comes out of the jacket.
    /// The right hand holds the lighter; the left holds whatever else is in view.
    ///
    /// Only in first person, and only for whoever is playing this machine. Switch the view and they
    /// are gone, so that someone else standing next to you is looking at a person's arms and not
    /// through them. In third person the body you are using is already there and already holds the
    /// lighter; to draw this too would be two men.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public class FirstPersonArms : MonoBehaviour
    {
        LighterController lighter;
        HandClearance clearance;
        FlameJet jet;
        PlayerHands hands;
        PlayerController controller;
        NetPlayer net;

        Transform eyes;
        Camera eyesCamera;
        Transform caseTurn;

        FirstPersonArmsModel model;
        string modelId;
        bool triedModel;

        Transform root;
        /// <summary>
        /// Indexed by the int value of HeldPose.LeftGrip, so that enum's order must match the names
        /// filled in by Load.
        /// </summary>
        Transform[] leftHands = new Transform[3]; // narrow, wide, pinch
        Transform rightHand, rightForearm, leftForearm;
        FirstPersonArmsModel.Hand[] leftSpecs = new FirstPersonArmsModel.Hand[3];
        FirstPersonArmsModel.Hand rightSpec;

        public FirstPersonArmsModel Model => model;

        /// <summary>Which of the three left hands is showing, for the tests.</summary>
        public Transform LeftShown
        {
            get
            {
                foreach (var h in leftHands) if (h != null && h.gameObject.activeSelf) return h;
                return null;
            }
        }
        /// <summary>Whether the right hand is showing, for the tests.</summary>
        public bool RightShown => rightHand != null && rightHand.gameObject.activeSelf;

        /// <summary>Which render layer they are drawn on, so the body lighting can leave them out.</summary>
        public const uint ArmsLayer = 1u << 1;

        static readonly int LitOffsetId = Shader.PropertyToID("_LitOffset");
        static readonly int FillId = Shader.PropertyToID("_FillColor");

        float burnLift;
        /// <summary>
        /// Starts ten seconds back, so before the first ignition the flick is fed a long-past time
        /// rather than zero.
        /// </summary>
        float flickAt = -10f;
        /// <summary>
        /// The share of the held thing's wanted distance from the eyes that it is allowed to keep,
        /// 1 being all of it.
        /// </summary>
        float heldReach = 1f;
        readonly RaycastHit[] hits = new RaycastHit[8];
        GameObject boundsOf;
        Bounds heldBounds;
        /// <summary>
        /// NaN means no angle yet, so the first grip snaps to the best angle instead of easing in
        /// from zero.
        /// </summary>
        float gripYaw = float.NaN;

        void Awake()
        {
            lighter = GetComponentInChildren<LighterController>(true);
            clearance = lighter != null ? lighter.GetComponent<HandClearance>() : null;
            jet = lighter != null ? lighter.GetComponent<FlameJet>() : null;
            hands = GetComponent<PlayerHands>();
            controller = GetComponent<PlayerController>();
            net = GetComponent<NetPlayer>();
            eyesCamera = GetComponentInChildren<Camera>(true);
            eyes = eyesCamera != null ? eyesCamera.transform : transform;

            if (lighter != null)
            {
                lighter.Ignited += () => flickAt = Time.time;
                caseTurn = lighter.transform.Find("Lighter Body");
            }
        }

        /// <summary>
        /// Offline, with no NetPlayer, an enabled controller counts as local; networked, only the
        /// owner once spawned does.
        /// </summary>
        bool IsLocal => net == null ? (controller != null && controller.enabled) : (net.IsSpawned && net.IsOwner);

        void OnDestroy()
        {
            if (root != null) Destroy(root.gameObject);
        }

        void Update()
        {
            if (clearance == null || lighter == null || !IsLocal) return;

            // Goes from 0 to 1 over 0.16 seconds, and back down just as fast.
            burnLift = Mathf.MoveTowards(burnLift, lighter.IsBurning ? 1 : 0,
                                         Time.deltaTime / 0.16f);
            var ease = Mathf.SmoothStep(0, 1, burnLift);
            clearance.Offset = HeldPose.BurnLift * ease;
            var flick = HeldPose.Flick(Time.time - flickAt);
            clearance.Tilt = Quaternion.Euler(9f * flick, 0, 0);
        }

        void LateUpdate()
        {
            // Only while looking through this body's own enabled camera.
            var want = IsLocal && eyesCamera != null && eyesCamera.enabled && lighter != null;
            // Load returns at once unless the character has changed, so it is cheap every frame.
            if (want) Load();
            if (root == null) return;

            // Stays hidden while the model failed to load, since root is then null.
            root.gameObject.SetActive(want && model != null);
            if (!root.gameObject.activeSelf) return;

            // The right hand holds the lighter whenever it is out.
            bool lighterOut = !lighter.Stowed && lighter.gameObject.activeInHierarchy && rightHand != null;
            rightHand.gameObject.SetActive(lighterOut);
            rightForearm.gameObject.SetActive(lighterOut);
            if (lighterOut)
            {
                if (caseTurn != null) caseTurn.localRotation = Quaternion.Euler(0, 50, 0);
                var t = lighter.transform;
                Place(rightHand, rightForearm, rightSpec,
                      t.TransformPoint(HeldPose.RightGripPosition(rightSpec.indexTop)),
                      t.rotation * HeldPose.RightGripTurn,
                      HeldPose.RightElbow);
            }

            // -1 means no left hand shows.
            var grip = -1;
            var gripPos = Vector3.zero;
            var gripTurn = Quaternion.identity;
            var can = jet != null ? jet.CanTransform : null;
            // A raised can takes the left hand before anything else that is held.
            if (can != null && can.gameObject.activeInHierarchy && jet.Raise > 0.001f)
            {
                grip = (int)HeldPose.LeftGrip.Narrow;
                gripPos = can.TransformPoint(HeldPose.LeftOnCanPosition);
                gripTurn = can.rotation * HeldPose.LeftOnCanTurn;
            }
            else if (HeldInMyView(out var look))
            {
                KeepHeldOutOfWalls(look.transform);
                var g = HeldPose.GripFor(hands.HeldLookKind, hands.HeldLookIsLitCigarette);
                grip = (int)g;
                if (g == HeldPose.LeftGrip.Pinch)
                {
                    gripPos = look.transform.TransformPoint(HeldPose.CigarettePinch);
                    gripTurn = look.transform.rotation * HeldPose.CigarettePinchTurn;
                }
                else
                {
                    // The grip is at a height up the thing's own bounds that depends on what kind
                    // of thing it is.
                    var b = LocalBounds(look);
                    var at = new Vector3(b.center.x, b.min.y + b.size.y * HeldPose.GripHeight(hands.HeldLookKind), b.center.z);
                    gripPos = look.transform.TransformPoint(at);
                    gripTurn = TurnTowardsElbow(look.transform.rotation, gripPos, leftSpecs[grip]);
                }
            }
            else heldReach = 1;

            for (int i = 0; i < leftHands.Length; i++)
            {
                // At most one left hand shows, the one for this grip; with -1 none does.
                if (leftHands[i] != null) leftHands[i].gameObject.SetActive(i == grip && leftSpecs[i] != null);
            }
            var left = grip >= 0 && leftHands[grip] != null && leftSpecs[grip] != null;
            leftForearm.gameObject.SetActive(left);
            if (left) Place(leftHands[grip], leftForearm, leftSpecs[grip], gripPos, gripTurn,
                            HeldPose.LeftElbow);

            // After placing, because the offsets are read from the pieces' bounds where they now
            // stand.
            LightFromFlame();
        }

        // They are lit from the flame: each piece is told its offset from the flame at the top of
        // the case and, while the lighter is lit, is filled with a share of the flame's colour.
        MaterialPropertyBlock block;

        void LightFromFlame()
        {
            if (block == null) block = new MaterialPropertyBlock();
            var flame = lighter.transform.TransformPoint(HeldPose.Flame);
            // Black when unlit or untuned, so an earlier fill is cleared rather than left on.
            var warmth = lighter.IsLit && lighter.Tuning != null ? lighter.Tuning.lightColor * 0.3f : Color.black;
            foreach (var piece in pieces)
            {
                if (piece == null || !piece.gameObject.activeSelf) continue;
                // Read first, so values set on the renderer by others are kept.
                piece.GetPropertyBlock(block);
                block.SetVector(LitOffsetId, HeldPose.LitOffset(piece.bounds.center, flame));
                block.SetColor(FillId, warmth);
                piece.SetPropertyBlock(block);
            }
        }

        Renderer[] pieces = new Renderer[0];

        /// <summary>
        /// Turn the thing so that the wrist of the hand holding it points back towards the elbow.
        ///
        /// Sweeps a circle round the thing's up axis and keeps the angle that puts the wrist closest
        /// to the elbow, then eases towards that angle so the answer holds still from frame to frame.
        /// <paramref name="thing"/> is the thing's rotation before turning.
        /// </summary>
        Quaternion TurnTowardsElbow(Quaternion thing, Vector3 grip, FirstPersonArmsModel.Hand spec)
        {
            // Without a hand spec there is no wrist to aim, so a fixed turn is used.
            if (spec == null) return thing * HeldPose.LeftGripTurn;

            var elbow = eyes.TransformPoint(HeldPose.LeftElbow);
            float bestYaw = 0;
            float bestDistance = float.MaxValue;
            // 24 steps of 15 degrees each; step 5 is 75 degrees.
            for (int step = 0; step < 24; step++)
            {
                var yaw = step * 360 / 24f;
                var tip = grip + (thing * Quaternion.Euler(0, yaw, 0) * spec.wrist);
                var d = (tip - elbow).sqrMagnitude;
                // Strict comparison keeps the lowest angle on a tie.
                if (d < bestDistance) { bestDistance = d; bestYaw = yaw; }
            }
            gripYaw = float.IsNaN(gripYaw) ? bestYaw
                : Mathf.MoveTowardsAngle(gripYaw, bestYaw, 400 * Time.deltaTime);
            return thing * Quaternion.Euler(0, gripYaw, 0);
        }

        void Place(Transform hand, Transform forearm, FirstPersonArmsModel.Hand spec,
                   Vector3 grip, Quaternion turn, Vector3 elbowInView)
        {
            hand.SetPositionAndRotation(grip, turn);
            // The wrist is the spec's offset turned with the hand; the forearm starts there and
            // points along the elbow-to-wrist line.
            var wrist = grip + turn * spec.wrist;
            var elbow = eyes.TransformPoint(elbowInView);
            forearm.SetPositionAndRotation(wrist, HeldPose.Forearm(turn, wrist - elbow));
        }

        bool HeldInMyView(out GameObject look)
        {
            look = hands != null ? hands.HeldLook : null;
            // Only a thing parented straight to the camera is held in this view.
            return look != null && look.activeInHierarchy && look.transform.parent == eyes;
        }

        /// <summary>
        /// Pulls the held thing in towards the camera when it would go into a wall, and lets it back
        /// out gradually once there is room. Nobody else can see this; the camera is here and the
        /// body is elsewhere.
        /// </summary>
        void KeepHeldOutOfWalls(Transform held)
        {
            var want = held.localPosition;
            var reach = want.magnitude;
            // Nothing to pull in, and it avoids dividing by zero.
            if (reach < 0.001f) return;

            var along = eyes.TransformDirection(want / reach);
            // Casting 10 cm past the thing catches a wall just beyond it too.
            var limit = reach + 0.1f;
            // Every layer but 2, Unity's Ignore Raycast layer.
            int n = Physics.SphereCastNonAlloc(eyes.position, 0.04f, along, hits, limit, Physics.DefaultRaycastLayers,
                                               QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                // Skips this player's own body; a distance of zero is a cast that starts inside a
                // collider.
                if (hits[i].transform.root == transform.root) continue;
                if (hits[i].distance <= 0) continue;
                if (LighterFlame.IsACreature(hits[i].collider)) continue;
                limit = Mathf.Min(limit, hits[i].distance);
            }

            // Reach 0.6 with a wall at 0.4 gives (0.4 - 0.1) / 0.6 = 0.5; never pulled in below
            // 0.35 of the reach.
            var target = Mathf.Clamp((limit - 0.1f) / reach, 0.35f, 1);
            // Pulls in at once, but lets back out at only 8 reach per second.
            heldReach = target < heldReach ? target
                : Mathf.MoveTowards(heldReach, target, 8f * Time.deltaTime);
            held.localPosition = want * heldReach;
        }

        Bounds LocalBounds(GameObject look)
        {
            // Worked out once per held object and reused until a different one is held.
            if (boundsOf == look) return heldBounds;
            boundsOf = look;
            // The first corner seeds the box, so the thing's own origin is not dragged in.
            bool first = false;
            heldBounds = new Bounds(Vector3.zero, Vector3.zero);
            var toLocal = look.transform.worldToLocalMatrix;
            foreach (var mesh in look.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mesh.sharedMesh == null) continue;
                var bounds = mesh.sharedMesh.bounds;
                var mine = toLocal * mesh.transform.localToWorldMatrix;
                // Each bit of i picks the low or high side of one axis, giving the 8 corners.
                for (int i = 0; i < 8; i++)
                {
                    var corner = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = mine.MultiplyPoint3x4(corner);
                    if (!first) { heldBounds = new Bounds(p, Vector3.zero); first = true; }
                    else heldBounds.Encapsulate(p);
                }
            }
            // With no meshes it is an empty box at the origin.
            return heldBounds;
        }

        void Load()
        {
            var id = CharacterId();
            // triedModel stops a character with no arms asset from being looked up again every
            // frame.
            if (id == modelId && (root != null || triedModel)) return;
            modelId = id;
            triedModel = true;

            if (root != null) Destroy(root.gameObject);
            root = null; model = null;

            var asset = id != null ? Resources.Load<GameObject>(FirstPersonArmsModel.ResourcePath(id)) : null;
            if (asset == null) return;

            var copy = Instantiate(asset, eyes, false);
            copy.name = "First-Person Arms (" + id + ")";
            model = copy.GetComponent<FirstPersonArmsModel>();
            root = copy.transform;
            rightHand = model.Piece("R_Case");
            rightForearm = model.Piece("R_Forearm");
            leftForearm = model.Piece("L_Forearm");
            rightSpec = model.Get("R_Case");
            var names = new[] { "L_Narrow", "L_Wide", "L_Pinch" };
            for (int i = 0; i < names.Length; i++) { leftHands[i] = model.Piece(names[i]); leftSpecs[i] = model.Get(names[i]); }

            // These four are required; any left hand may be missing and is just never shown.
            if (rightHand == null || rightForearm == null || leftForearm == null || rightSpec == null)
            {
                Destroy(copy);
                root = null; model = null;
                return;
            }

            // On their own layer so the body's own shading can leave them out, the way the body's
            // lighting already does of itself.
            pieces = copy.GetComponentsInChildren<Renderer>(true);
            foreach (var piece in pieces)
            {
                piece.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                piece.receiveShadows = false;
                piece.renderingLayerMask = ArmsLayer;
            }
            // And the lighter's own lights reach that layer too.
            if (lighter != null)
                foreach (var light in lighter.GetComponentsInChildren<Light>(true))
                {
                    var layers = light.GetComponent<UniversalAdditionalLightData>();
                    if (layers == null) layers = light.gameObject.AddComponent<UniversalAdditionalLightData>();
                    layers.renderingLayers |= (RenderingLayerMask)ArmsLayer;
                }

            // And they are lit the way the rest of the body is.
            copy.AddComponent<BodyLighting>().probeHeight = 0.25f;
        }

        string CharacterId()
        {
            // A test's choice wins over the roster.
            if (!string.IsNullOrEmpty(CharacterForTests)) return CharacterForTests;
            var roster = CharacterRoster.Load();
            if (roster == null) return null;
            var who = net != null ? roster.Get(net.Character.Value) : null;
            // Falls back to the first character when there is no NetPlayer or the index is not in
            // the roster.
            if (who == null) who = roster.Get(0);
            return who?.id;
        }

        /// <summary>What <see cref="CharacterId"/> returns, for the tests.</summary>
        public static string CharacterForTests;

        /// <summary>Reset before each run so a test never saw another one's arms.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => CharacterForTests = null;
    }
}
