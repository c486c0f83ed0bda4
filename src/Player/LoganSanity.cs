using Husk.Audio;
using Husk.Core;
using Husk.Items;
using Husk.Net;
using Husk.UI;
using Husk.World;
using UnityEngine;

namespace Husk.Player
{
    /// <summary>
    /// Logan's two sanity changes, as one component on each Logan:
    ///   - solitude restores his sanity, and prolonged isolation drains it;
    ///   - fine art drains it, more the longer he keeps looking.
    ///
    /// And the sight: when his mind is clear he sees what glows, through the walls.
    /// LoganSightMarks does the marking, next to this on the same object.
    ///
    /// Online, his mood and his madness are read from his NetPlayer; offline he counts as alone.
    /// </summary>
    [RequireComponent(typeof(PlayerSanity))]
    public class LoganSanity : MonoBehaviour
    {
        /// <summary>
        /// Compared with LocalCharacter.Id, so it must match that id exactly.
        /// </summary>
        public const string CharacterId = "logan";

        /// <summary>
        /// Kept as a field so his time alone carries from frame to frame.
        /// </summary>
        LoganSolitude localSolitude = new LoganSolitude(); // offline: he is alone until someone joins him
        LoganArt art = new LoganArt();
        LoganSight sight = new LoganSight();

        PlayerSanity sanity;
        PlayerHealth health;
        PlayerController controller;
        bool warnedThisRun;
        LoganMood lastMood;

        // Line of sight to a painting is raycast, so it is judged a few times a second, not every
        // frame, and kept between checks.
        float nextLook;
        bool lookingNow;

        public LoganMood Mood { get; private set; }
        public float LastRate { get; private set; }
        public bool LookingAtPainting => lookingNow;

        /// <summary>Seconds of steady looking at a picture.</summary>
        public float GazeSeconds => art.Steady;

        /// <summary>Is the LOCAL player Logan: is the glow his to see. Everyone else sees none.</summary>
        public static bool IAmLogan => LocalCharacter.Id == CharacterId;

        void Awake()
        {
            sanity = GetComponent<PlayerSanity>();
            health = GetComponent<PlayerHealth>();
            controller = GetComponent<PlayerController>();
            // LoganSightMarks is its own class so the marking code lives next to the timing here.
            if (GetComponent<LoganSightMarks>() == null) gameObject.AddComponent<LoganSightMarks>();
        }

        void Update()
        {
            // Zeroed first so every early return reports no change.
            LastRate = 0f;
            // PlayerHealth disabled = this body is a corpse (fall/enemy/crushed), so nothing moves.
            if (health == null || !health.enabled || sanity == null || sanity.Value == null) return;

            // Not the local Logan, or not in a round: the gaze cools off and nothing else moves.
            if (!IAmLogan || !GameManager.IsPlaying)
            {
                art.Tick(0f, false, LoganTuning.Current);
                lookingNow = false;
                return;
            }
            // At zero health nothing ticks: mood, gaze and sight all hold, and LastRate stays 0.
            if (health.Value != null && health.Value.Current <= 0f) return;

            LoganTuning.Numbers t = LoganTuning.Current;
            float dt = Time.deltaTime;

            // Online his mood comes from his NetPlayer; offline nobody is near him.
            NetPlayer net = GameManager.Online ? GetComponent<NetPlayer>() : null;
            LoganMood mood;
            if (net != null)
            {
                mood = net.LoganMood;
            }
            else
            {
                // An infinite distance means nobody is ever near, so offline he is never joined.
                float withinMetres = float.PositiveInfinity;
                mood = localSolitude.Tick(dt, withinMetres, false, t);
            }
            // A player who is not up counts as together.
            if (net != null && net.State != RunPlayerState.Up) mood = LoganMood.Together;
            Mood = mood;

            // The notice appears only on the frame his mood turns Isolated, and at most once until
            // NewRun.
            if (mood == LoganMood.Isolated && lastMood != LoganMood.Isolated && !warnedThisRun)
            {
                warnedThisRun = true;
                PlayerNotice.Show(Texts.T("Logan feels he should find the others."), 3f);
            }
            lastMood = mood;

            // Uses unscaled time, so the 0.1 s pace holds under any time scale.
            if (Time.unscaledTime >= nextLook)
            {
                nextLook = Time.unscaledTime + LookInterval;
                lookingNow = LooksAtAPainting(t);
            }

            // The sign of the sum decides whether sanity is restored or drained this frame.
            float rate = LoganSolitude.RatePerSecond(mood, t) + art.Tick(dt, lookingNow, t);
            LastRate = rate;

            // Madness is the host's verdict. While mad his sanity is kept empty.
            Mad = net != null && net.LoganInsane;
            if (Mad)
            {
                LastRate = 0f;
                // Draining the whole current value each frame pins the bar at zero, so no
                // restoring rate counts while he is mad.
                sanity.Drain(sanity.Value.Current);
            }
            else if (rate > 0f) sanity.Restore(rate * dt);
            else if (rate < 0f) sanity.Drain(-rate * dt);

            // Fed the fraction after this frame's restore or drain.
            if (sight.Tick(dt, sanity.Value.Fraction, t))
                PlayerNotice.Show(Texts.T("Logan's mind is clear: he sees what glows, even through walls."), 3f);
        }

        /// <summary>A friend's cigarette or drink brought his mind back to at least this share.</summary>
        public void Cured(float share)
        {
            Mad = false;
            if (sanity == null || sanity.Value == null) return;
            // Max never lowers a higher sanity. For example, a share of 0.25 of max 100 sets at
            // least 25.
            sanity.Value.Set(Mathf.Max(sanity.Value.Current, share * sanity.Value.Max));
            PlayerNotice.Show(Texts.T("A friend has brought Logan back to himself."), 3f);
        }

        /// <summary>Has he lost his mind? Online this is the host's verdict, set in Update, and
        /// cleared by Cured.</summary>
        public bool Mad { get; private set; }

        /// <summary>His sight, for the marks.</summary>
        public LoganSight Sight => sight;

        /// <summary>Is the LOCAL player Logan and mad: for anything that must stop hearing the world.</summary>
        public static bool MadHere
        {
            get
            {
                PlayerController pc = LocalPlayer.Controller;
                LoganSanity logan = pc != null ? pc.GetComponent<LoganSanity>() : null;
                // IAmLogan is also required, so another player's view of a mad Logan does not
                // count.
                return logan != null && logan.Mad && IAmLogan;
            }
        }

        // ---- the local player's empty-sanity notice ----
        void OnGUI()
        {
            if (health == null || !health.enabled || !IAmLogan || sanity == null || sanity.Value == null || !GameManager.IsPlaying) return;
            // Shown only while his mind is empty or he has gone mad.
            if (!sanity.Value.IsEmpty && !Mad) return;

            float s = UiStyle.Scale;
            string text = Mad
                ? Texts.T("Logan has lost his mind. Only a friend's cigarette or drink, traded to him, can bring him back.")
                : Texts.T("Logan cannot find his voice. Nobody can hear him.");
            // The band sits 14 % down the screen and its height scales with the UI.
            UiStyle.ShadowedLabel(new Rect(0f, Screen.height * 0.14f, Screen.width, 34f * s), text,
                UiStyle.Text(21, UiStyle.Amber, TextAnchor.MiddleCenter, FontStyle.Italic));
        }

        // ---- line of sight to the engine's own paintings ----

        bool LooksAtAPainting(LoganTuning.Numbers t)
        {
            // From the camera, because "his line of sight" is where he looks and not where his
            // feet are.
            Camera cam = controller != null ? controller.GetComponentInChildren<Camera>() : null;
            // Without a camera, his own transform stands in for the eye.
            Transform head = cam != null ? cam.transform : transform;
            Vector3 eye = head.position, look = head.forward;

            foreach (Renderer r in FramedPictures.All)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                Bounds b = r.bounds;
                // The cheap geometric test runs first, so only candidate pictures cost a raycast.
                if (LoganArt.LooksAt(eye.x, eye.y, eye.z, look.x, look.y, look.z,
                        b.center.x, b.center.y, b.center.z,
                        b.extents.x, b.extents.y, b.extents.z,
                        t.paintingMetres, t.paintingMargin) && !Blocked(eye, b, r)) return true;
            }
            return false;
        }

        /// <summary>
        /// Is something standing between him and the picture? Any hit between the eye and the
        /// picture blocks, except his own body, the picture's frame, anything inside the
        /// picture's bounds, and a hit within a short run-up of the picture (the wall it hangs on).
        /// </summary>
        bool Blocked(Vector3 eye, Bounds b, Renderer picture)
        {
            Vector3 to = b.center - eye;
            float reach = to.magnitude;
            // Closer than 5 cm the ray direction is unreliable, so the picture counts as
            // unblocked.
            if (reach < 0.05f) return false;
            // The parent is taken as the frame so that sibling colliders of the picture are
            // skipped too.
            Transform framing = picture.transform.parent != null ? picture.transform.parent : picture.transform;
            // RaycastAll does not sort its hits, so every hit is tested. All layers are tested,
            // and triggers are ignored.
            RaycastHit[] hits = Physics.RaycastAll(eye, to / reach, reach, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
            {
                if (h.collider.transform.IsChildOf(transform)) continue; // his own body and his gun
                if (h.collider.transform.IsChildOf(framing)) continue;   // the frame or its own collider
                if (b.Contains(h.point)) continue;                       // within the picture's own bounds
                // For example, with the picture 3 m away, a hit past 2.65 m counts as its wall and
                // does not block.
                if (h.distance <= reach - WallReach) return true;        // anything short of the wall it hangs on
            }
            return false;
        }

        const float LookInterval = 0.1f;
        const float WallReach = 0.35f;

        /// <summary>Called at round start: a fresh warning is allowed again.</summary>
        public void NewRun() { warnedThisRun = false; lastMood = LoganMood.Together; }
    }
}
