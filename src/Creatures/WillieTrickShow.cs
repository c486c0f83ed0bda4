/*
 * Spawns and animates one effect of Willie's: Make places a host object on the ground found under
 * the target point, stores the timing and then calls Begin, which builds the prop (art from
 * Resources, or a flat-coloured primitive) and sets how long the effect lasts. Update adds the
 * frame time to age, moves the prop along its path for the trick's kind, lands it once through the
 * landed flag, plays its sound and destroys the host once age reaches lasts. Enabled shows sit in
 * the static Live list, and flat materials are cached per colour and shared by all shows. Peel and
 * tacks report the local player's contact through WillieEffects.
 */
using System.Collections.Generic;
using Husk.Audio;
using Husk.Player;
using UnityEngine;

namespace Husk.Creatures
{
    /// <summary>
    /// One thing Willie left - the object, its arc, the mark under
    /// it, the sound, what the local player feels of it, and how it goes.
    /// </summary>
    public class WillieTrickShow : MonoBehaviour
    {
        public WillieTrick Trick => trick;
        public Vector3 Point => point;
        /// Grows to full while the anchor falls.
        public float CircleRadius { get; private set; }
        public bool Landed => landed;

        /// <summary>
        /// Each show adds itself in OnEnable and removes itself in OnDisable, so the list holds
        /// exactly the enabled shows. AddComponent enables the component at once, so a new show is
        /// already listed before Make fills its fields.
        /// </summary>
        public static readonly List<WillieTrickShow> Live = new();
        /// <summary>
        /// Clearing at subsystem registration stops entries from a previous play session from
        /// staying in the static list when the domain is not reloaded.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Live.Clear(); }

        /// <summary>
        /// Keyed by exact colour. Flat builds a fresh material again if a cached one has been
        /// destroyed.
        /// </summary>
        static readonly Dictionary<Color, Material> flats = new();

        /// <param name="hand">Willie's hand, world-space.</param>
        /// <param name="point">Where it lands, world-space (ground found there).</param>
        public static WillieTrickShow Make(WillieTrick trick, Vector3 hand,
            Vector3 point, float landsIn, float release, bool realBody,
            WillieTuning tuning, WillieSounds.Kit sounds)
        {
            var host = new GameObject("Willie's trick: " + trick);
            var show = host.AddComponent<WillieTrickShow>();
            show.trick = trick;
            show.from = hand;
            show.point = Ground(point);
            // The 0.05 s floor keeps every later division by landsIn finite.
            show.landsIn = Mathf.Max(0.05f, landsIn);
            // Release is kept inside the flight so the window landsIn - release is at least 5% of
            // landsIn. Example: landsIn 2 and release 3 give release 1.9, a window of 0.1 s.
            show.release = Mathf.Clamp(release, 0f, show.landsIn * 0.95f);
            show.realBody = realBody;
            show.tuning = tuning;
            show.sounds = sounds;
            // Placing the host on the grounded point lets children positioned relative to it sit
            // on the ground.
            host.transform.position = show.point;
            // Begin reads trick, from, point, realBody and tuning, so every field above must be
            // set before it runs.
            show.Begin();
            return show;
        }

        private WillieTrick trick;
        private Vector3 from, point;
        private float landsIn, release, age, lasts;
        private bool realBody, landed;
        private GameObject prop;
        private GameObject circle;
        private WillieTuning tuning;
        private WillieSounds.Kit sounds;
        private bool fromArt;
        private float anchorBottom;
        private GameObject blast;

        private void OnEnable() { Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }

        /// <summary>
        /// The ray starts 1.5 m above the point and reaches 4 m down, so it finds surfaces from 1.5
        /// m above to 2.5 m below. Triggers are ignored. A hit on a player's collider falls back to
        /// the unchanged point.
        /// </summary>
        private static Vector3 Ground(Vector3 p)
        {
            // Nothing puts an arm down on a player.
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down,
                out var h, 4f, ~0, QueryTriggerInteraction.Ignore)
                && h.collider.GetComponentInParent<PlayerController>() == null)
            {
                return h.point;
            }
            return p;
        }

        private void Begin()
        {
            switch (trick)
            {
                case WillieTrick.Anchor:
                    // The soft blob is preferred, and the flat disc is used only when ShadowBlob
                    // returns null. The mark stays hidden until the release time.
                    circle = ShadowBlob("Anchor's shadow")
                             ?? Disc("Anchor's shadow", 0.02f, new Color(0f, 0f, 0f, 0.8f));
                    circle.SetActive(false);
                    prop = Prop(WillieClips.AnchorResource,
                        PrimitiveType.Cube, new Vector3(0.25f, 1.6f, 0.25f),
                        new Color(0.12f, 0.12f, 0.12f));
                    // The fallback cube is 1.6 tall and centred on its position, so a lift of 0.8
                    // puts its bottom on the ground. Art is placed with its own origin at the
                    // point.
                    anchorBottom = fromArt ? 0f : 0.8f;
                    prop.SetActive(false);
                    // This leaves 2.2 s after landing for the rest, the pull back up and the end
                    // of the fall sound.
                    lasts = landsIn + 2.2f;
                    break;
                case WillieTrick.Knife:
                    // With a real body there is no separate prop, which is why every later use of
                    // prop is null-checked.
                    if (!realBody)
                    {
                        prop = Prop(WillieClips.KnifeResource, PrimitiveType.Cube,
                            new Vector3(0.05f, 0.04f, 0.45f), new Color(0.85f, 0.85f, 0.85f));
                    }
                    if (prop != null)
                    {
                        prop.transform.position = from;
                    }
                    lasts = landsIn + 0.5f;
                    break;
                case WillieTrick.Grab:
                    // A hose stretched between hand and target.
                    if (!realBody)
                    {
                        prop = Prop(null, PrimitiveType.Cylinder,
                            new Vector3(0.09f, 0.5f, 0.09f), new Color(0.05f, 0.05f, 0.05f));
                    }
                    lasts = landsIn + 0.6f;
                    // The boing plays at the hand when the grab starts, not when it lands.
                    Play(WillieSounds.Kit.Sound.Boing, from, 0.8f, 25f, null);
                    break;
                case WillieTrick.Pie:
                    // a thin disc
                    prop = Prop(WillieClips.PieResource, PrimitiveType.Cylinder,
                        new Vector3(0.3f, 0.04f, 0.3f), new Color(0.92f, 0.92f, 0.9f));
                    lasts = landsIn + 0.3f;
                    break;
                case WillieTrick.Bomb:
                    prop = Prop(WillieClips.BombResource, PrimitiveType.Sphere,
                        Vector3.one * 0.4f, new Color(0.04f, 0.04f, 0.04f));
                    lasts = landsIn + 0.6f;
                    break;
                case WillieTrick.Peel:
                    prop = Prop(WillieClips.BananaPeelResource, PrimitiveType.Sphere,
                        new Vector3(0.3f, 0.05f, 0.18f), new Color(0.78f, 0.78f, 0.72f));
                    // The peel stays this long after landing unless Hazard destroys the show
                    // first.
                    lasts = landsIn + tuning.peelLastsSeconds;
                    break;
                case WillieTrick.Tacks:
                    prop = Tacks();
                    lasts = landsIn + tuning.tacksLastSeconds;
                    break;
            }
            // Thrown props start at the hand. Anchor and Grab are placed by their own code every
            // frame, so they are left out here.
            if (prop != null && trick != WillieTrick.Anchor
                && trick != WillieTrick.Grab)
            {
                prop.transform.position = from;
                // A prop with a later release stays hidden until Update finds it flying. The knife
                // is shown from the start.
                if (release > 0f && trick != WillieTrick.Knife)
                {
                    prop.SetActive(false);
                }
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            // t is progress over the whole call, and flyT is progress from release to landing.
            // Example: landsIn 2, release 0.5 and age 1.25 give t 0.625 and flyT 0.5. Landing is
            // always keyed to t, so it happens at landsIn whatever the release.
            float t = Mathf.Clamp01(age / landsIn);
            // Released mid-air if needed - the arc never starts in the hand.
            float flyT = Mathf.Clamp01((age - release) / Mathf.Max(0.05f, landsIn - release));
            bool flying = age >= release;
            switch (trick)
            {
                case WillieTrick.Anchor:
                    Anchor();
                    break;
                case WillieTrick.Knife:
                    if (prop != null)
                    {
                        // The knife uses t, not flyT, so it moves from age 0 whatever the release.
                        // It ends 1.1 m above the ground point.
                        prop.transform.position = Vector3.Lerp(from,
                            point + Vector3.up * 1.1f, Mathf.SmoothStep(0f, 1f, t));
                    }
                    if (!landed && t >= 1f)
                    {
                        landed = true;
                        Play(WillieSounds.Kit.Sound.Swish, point + Vector3.up, 0.9f, 25f, null);
                    }
                    break;
                case WillieTrick.Grab:
                {
                    var mid = Vector3.Lerp(from, point + Vector3.up * 1.1f,
                        Mathf.SmoothStep(0f, 1f, t));
                    // The hose spans the hand to a tip that eases out to 1.1 m above the point.
                    Stretch(prop, from, mid);
                    if (!landed && t >= 1f)
                    {
                        landed = true;
                        Play(WillieSounds.Kit.Sound.Swish, mid, 0.7f, 20f, null);
                    }
                    break;
                }
                case WillieTrick.Pie:
                case WillieTrick.Peel:
                case WillieTrick.Tacks:
                {
                    // the pie flies high, the rest are tossed low
                    bool arcs = trick == WillieTrick.Pie;
                    if (prop != null && !landed && flying)
                    {
                        if (!prop.activeSelf)
                        {
                            prop.SetActive(true);
                        }
                        // The pie aims 1.5 m above the point and arcs up to 1.2 m. Peel and tacks
                        // go to the point with a 0.3 m hop. The sine is 0 at both ends of flyT, so
                        // the lift adds no jump at release or on landing.
                        var p = arcs ? point + Vector3.up * 1.5f : point;
                        prop.transform.position = Vector3.Lerp(
                            from, p, flyT)
                            + Vector3.up * Mathf.Sin(Mathf.PI * flyT) * (arcs ? 1.2f : 0.3f);
                    }
                    // On landing the pie is hidden after its splat. Peel and tacks are snapped
                    // exactly to the point and stay visible.
                    if (!landed && t >= 1f)
                    {
                        landed = true;
                        if (trick == WillieTrick.Pie)
                        {
                            Play(WillieSounds.Kit.Sound.Splat, point + Vector3.up * 1.5f,
                                1f, 25f, "pie");
                            if (prop != null)
                            {
                                prop.SetActive(false);
                            }
                        }
                        else if (prop != null)
                        {
                            prop.SetActive(true);
                            prop.transform.position = point;
                        }
                    }
                    if (landed && trick != WillieTrick.Pie)
                    {
                        // This runs every frame after landing, for as long as the peel or tacks
                        // remain.
                        Hazard();
                    }
                    break;
                }
                case WillieTrick.Bomb:
                {
                    // The fuse still burns. Keep it within the trick's own land window
                    // - a late arrival on a long fuse could otherwise clamp to nothing
                    // and detonate the moment it got here.
                    float fuse = Mathf.Min(tuning.bombFuseSeconds, (landsIn - release) * 0.5f);
                    float fuseFrom = landsIn - fuse;
                    if (prop != null && flying && age < fuseFrom)
                    {
                        if (!prop.activeSelf)
                        {
                            prop.SetActive(true);
                        }
                        prop.transform.position = Vector3.Lerp(
                            from, point, Mathf.Clamp01((age - release) / Mathf.Max(0.05f, fuseFrom - release)))
                            + Vector3.up * 0.2f;
                        // The bomb spins 600 degrees a second about its own X axis while it flies.
                        prop.transform.Rotate(Vector3.right, 600f * Time.deltaTime, Space.Self);
                    }
                    if (!landed && t >= 1f)
                    {
                        landed = true;
                        Play(WillieSounds.Kit.Sound.Bang, point, 1f, 80f, "bomb");
                        if (prop != null)
                        {
                            prop.SetActive(false);
                        }
                        // The blast - shrinks away over a moment.
                        blast = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        Destroy(blast.GetComponent<Collider>());
                        blast.transform.SetParent(transform, false);
                        blast.transform.position = point + Vector3.up * 0.6f;
                        var mr = blast.GetComponent<Renderer>();
                        mr.sharedMaterial = Flat(new Color(0.55f, 0.55f, 0.55f));
                        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                    if (blast != null)
                    {
                        // The scale starts at tuning.bombRadius at landing and shrinks to 0.01
                        // over 0.6 s. This matches lasts = landsIn + 0.6, so the host is destroyed
                        // as the shrink ends.
                        blast.transform.localScale = Vector3.one * Mathf.Lerp(
                            tuning.bombRadius, 0.01f, Mathf.Clamp01((age - landsIn) / 0.6f));
                    }
                    break;
                }
            }
            if (age >= lasts)
            {
                // The prop, mark, pins and blast are all children of this host, so they go with
                // it.
                Destroy(gameObject);
            }
        }

        private void Anchor()
        {
            // Nothing on the ground until it has been let go.
            if (age < release)
            {
                // Before release the reported radius is 0 and the mark stays hidden.
                CircleRadius = 0f;
                return;
            }
            if (circle != null && !circle.activeSelf)
            {
                // This runs on the first frame after release only, because the mark is active from
                // then on. The fall sound plays 6 m above the point.
                circle.SetActive(true);
                Play(WillieSounds.Kit.Sound.AnchorFall, point + Vector3.up * 6f, 1f, 70f, "anchor");
            }
            float growT = Mathf.Clamp01((age - release) / Mathf.Max(0.05f, landsIn - release));
            // The radius grows from a quarter of anchorRadius at release to all of it at landing.
            CircleRadius = tuning.anchorRadius * Mathf.Lerp(0.25f, 1f, growT);
            if (circle != null)
            {
                // The blob quad lies in its local X/Y plane and is sized BlobAcross times the
                // radius. The disc is a cylinder with diameter 1 and is scaled to 2 × radius
                // across X/Z.
                circle.transform.localScale = circleIsBlob
                    ? new Vector3(CircleRadius * BlobAcross, CircleRadius * BlobAcross, 1f)
                    : new Vector3(CircleRadius * 2f, 0.01f, CircleRadius * 2f);
            }
            // In on the last stretch of its call, down to where its bottom ends.
            var fallStart = landsIn - 0.25f;
            if (age >= fallStart && prop != null)
            {
                prop.SetActive(true);
                float u = Mathf.Clamp01((age - fallStart) / 0.25f);
                float y;
                // Falls from high up, rests a moment, then is pulled back up.
                if (age < landsIn)
                {
                    // The squared u makes the fall speed up. Example: with bottom 0.8, at 0.125 s
                    // before landing u is 0.5 and y = 25 - 24.2 × 0.25 = 18.95.
                    y = Mathf.Lerp(25f, anchorBottom, u * u);
                }
                else if (age < landsIn + 0.8f)
                {
                    y = anchorBottom;
                } else
                {
                    // After a 0.8 s rest the anchor rises as 30 × (time since)². Example: 0.4 s
                    // later it is 4.8 m above its bottom. By lasts, 1.4 s in, it is 58.8 m up.
                    y = anchorBottom + (age - landsIn - 0.8f) * (age - landsIn - 0.8f) * 30f;
                }
                prop.transform.position = point + Vector3.up * y;
            }
            if (!landed && age >= landsIn)
            {
                landed = true;
            }
            // And put away after it's had its moment.
            if (landed && circle != null && age > landsIn + 0.2f)
            {
                // The mark goes 0.2 s after landing, and the anchor prop stays.
                Destroy(circle);
                circle = null;
            }
        }

        /// Peel and tacks: whether the local player catches one is
        /// reported to the server, which owns the slip and the fall.
        private void Hazard()
        {
            var me = LocalPlayer.Controller;
            // There is nothing to do without a local player or without a prop to step on.
            if (me == null || prop == null)
            {
                return;
            }
            var p = me.transform.position;
            // Distance is measured flat, on X/Z. Height is checked on its own, so someone on a
            // floor more than 1.5 m above or below is not affected.
            float dist = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(point.x, point.z));
            if (Mathf.Abs(p.y - point.y) > 1.5f)
            {
                return;
            }
            // The peel lasts until someone's had it - a passer-by meets what's there.
            if (trick == WillieTrick.Peel && dist <= tuning.peelReach && me.PlanarSpeed > 0.5f)
            {
                // The slip and the fall are the server's - this reports the step.
                WillieEffects.OnMe(WillieEffect.Slip);
                Play(WillieSounds.Kit.Sound.Slide, p + Vector3.up, 0.8f, 20f, "slip");
                // Destroying the whole show means the peel catches one player once. It needs a
                // player moving faster than 0.5.
                Destroy(gameObject);
            }
            else if (trick == WillieTrick.Tacks && dist <= tuning.tacksRadius)
            {
                // Tacks are not removed, so this is called every frame while the local player
                // stands within tacksRadius.
                WillieEffects.InTacks();
            }
        }

        private GameObject Prop(string resource, PrimitiveType shape, Vector3 size, Color colour)
        {
            GameObject made = null;
            var asset = resource != null ? Resources.Load<GameObject>(resource) : null;
            // fromArt records only the latest Prop call. Begin reads it straight after building
            // the anchor.
            fromArt = asset != null;
            if (asset != null)
            {
                made = Object.Instantiate(asset, transform);
            }
            else
            {
                made = GameObject.CreatePrimitive(shape);
                // The primitive is sized and coloured here only. Loaded art keeps its own scale
                // and materials.
                Destroy(made.GetComponent<Collider>());
                made.transform.SetParent(transform, false);
                made.transform.localScale = size;
                made.GetComponent<Renderer>().sharedMaterial = Flat(colour);
            }
            made.name = resource != null ? System.IO.Path.GetFileName(resource) : "Arm";
            foreach (var r in made.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Colliders are stripped from both paths, so props never block movement or raise
            // trigger events.
            foreach (var col in made.GetComponentsInChildren<Collider>(true))
            {
                Destroy(col);
            }
            return made;
        }

        /// The anchor's ground mark: a soft blob laid flat on whatever
        /// is under it (steps, roofs). Null if the shader is missing.
        private const float BlobAcross = 2.3f;
        private bool circleIsBlob;
        private static Material blobMaterial;
        /// <summary>
        /// The material is built once and shared by every blob. A missing or unsupported shader
        /// returns null so Begin uses Disc.
        /// </summary>
        private GameObject ShadowBlob(string name)
        {
            if (blobMaterial == null)
            {
                var shader = Shader.Find("HUSK/Cartoon Blob");
                if (shader == null || !shader.isSupported)
                {
                    return null;
                }
                blobMaterial = new Material(shader) { name = "Anchor's shadow (generated)" };
                blobMaterial.SetFloat("_Strength", 1.55f);
            }
            var host = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(host.GetComponent<Collider>());
            host.name = name;
            host.transform.SetParent(transform, false);
            Vector3 normal = Vector3.up;
            // This is the same downward probe as Ground, used here for the surface normal, so the
            // blob lies flat on steps and slopes.
            if (Physics.Raycast(point + Vector3.up * 1.5f, Vector3.down,
                out var hit, 4f, ~0, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<PlayerController>() == null)
            {
                normal = hit.normal;
            }
            // A quad's visible face looks along -Z, so pointing forward into the surface makes it
            // face out along the normal. The 0.03 lift keeps it just above the surface.
            host.transform.SetPositionAndRotation(point + normal * 0.03f,
                Quaternion.LookRotation(-normal, Vector3.ProjectOnPlane(Vector3.forward, normal)));
            host.transform.localScale = new Vector3(0.1f, 0.1f, 1f);
            var r = host.GetComponent<Renderer>();
            r.sharedMaterial = blobMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // This tells Anchor to scale the mark in X/Y rather than X/Z.
            circleIsBlob = true;
            return host;
        }

        private GameObject Disc(string name, float lift, Color colour)
        {
            // A thin cylinder, not a plane - a plane is 10m across.
            var made = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(made.GetComponent<Collider>());
            made.name = name;
            made.transform.SetParent(transform, false);
            made.transform.position = point + Vector3.up * lift;
            // A cylinder primitive is 2 units tall, so a Y scale of 0.01 makes a disc 0.02 thick.
            made.transform.localScale = new Vector3(0.1f, 0.01f, 0.1f);
            var r = made.GetComponent<Renderer>();
            r.sharedMaterial = Flat(colour);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return made;
        }

        private GameObject Tacks()
        {
            // With the tacks asset present, Prop loads it again and builds the prop from it.
            if (Resources.Load<GameObject>(WillieClips.TacksResource) != null)
            {
                return Prop(WillieClips.TacksResource, PrimitiveType.Cube,
                    Vector3.one, Color.grey);
            }
            // Fallback: small pins scattered over the radius.
            var group = new GameObject("Tacks");
            group.transform.SetParent(transform, false);
            // The seed comes from the landing point, so the same point always gives the same
            // scatter.
            var rand = new System.Random((int)(point.x * 31f + point.z * 17f));
            var mat = Flat(new Color(0.7f, 0.7f, 0.7f));
            for (int i = 0; i < 28; i++)
            {
                var pin = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(pin.GetComponent<Collider>());
                pin.transform.SetParent(group.transform, false);
                float a = (float)rand.NextDouble() * Mathf.PI * 2f;
                // The square root spreads pins evenly over the disc area instead of bunching them
                // at the centre. A draw of 0.25 puts a pin at half the radius.
                float r = Mathf.Sqrt((float)rand.NextDouble()) * tuning.tacksRadius;
                pin.transform.localPosition = new Vector3(Mathf.Cos(a) * r, 0.02f, Mathf.Sin(a) * r);
                pin.transform.localScale = new Vector3(0.05f, 0.03f, 0.05f);
                var pr = pin.GetComponent<Renderer>();
                pr.sharedMaterial = mat;
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return group;
        }

        private static void Stretch(GameObject hose, Vector3 a, Vector3 b)
        {
            if (hose == null)
            {
                return;
            }
            var delta = b - a;
            hose.transform.position = (a + b) * 0.5f;
            // A near-zero span skips the rotation, so a zero vector is never normalized.
            if (delta.sqrMagnitude > 1e-4f)
            {
                hose.transform.rotation = Quaternion.FromToRotation(Vector3.up, delta.normalized);
            }
            var s = hose.transform.localScale;
            // The cylinder is 2 units long along local Y, so half the span gives its full length.
            // Example: a span of 3 m gives a Y scale of 1.5.
            hose.transform.localScale = new Vector3(s.x, delta.magnitude * 0.5f, s.z);
        }

        public static Material Flat(Color c)
        {
            // Materials are shared by exact colour across all shows and must not be edited per
            // object.
            if (flats.TryGetValue(c, out var m) && m != null)
            {
                return m;
            }
            // URP Lit - a built-in shader would not render in this pipeline.
            m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = c };
            // A little emission so it stays visible in the dark.
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", new Color(c.r, c.g, c.b) * 0.55f);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            m.SetFloat("_Smoothness", 0f);
            // Colours with alpha below 0.99, such as the 0.8 anchor disc, get alpha-blended
            // transparent settings with depth writing off.
            if (c.a < 0.99f)
            {
                m.SetFloat("_Surface", 1f);
                m.SetFloat("_Blend", 0f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.renderQueue = 3000;
            }
            // The base colour is set last, after the surface type has been chosen.
            m.SetColor("_BaseColor", c);
            flats[c] = m;
            return m;
        }

        private void Play(WillieSounds.Kit.Sound s, Vector3 at, float volume,
            float reach, string caption)
        {
            // A show without a sound kit stays silent.
            if (sounds == null)
            {
                return;
            }
            var source = OneShotAudio.Play(sounds.Get(s), at, volume, maxDistance: reach);
            if (caption != null && source != null)
            {
                // A caption is added only when a key was given and the one-shot actually played.
                Subtitles.Caption("willie-" + caption, source);
            }
        }
    }
}
