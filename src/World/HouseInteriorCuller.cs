using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.World
{
    /// <summary>
    /// Only draws the house's furnishings when someone could see into a room.
    ///
    /// They are switched off on every camera when the nearest camera is far
    /// from the house's footprint, and switched back on a short way nearer, so
    /// walking along the edge does not make the things inside flash.
    /// </summary>
    public class HouseInteriorCuller : MonoBehaviour
    {
        /// <summary>When set, nothing is ever switched off.</summary>
        public static bool AlwaysDraw;

        private const string GeometryPrefix = "Geometry";

        /// <summary>How often the distance is checked, in seconds: gathering
        /// the house every frame would cost more than it saves.</summary>
        private const float CheckEverySeconds = 0.25f;

        /// <summary>What is out of view at any moment. Put back when leaving,
        /// so a drop, a reload or quitting does not leave the house bare.</summary>
        private readonly List<Renderer> switchedOff = new List<Renderer>();

        private bool drawing = true;
        private float nextCheck;
        private int checks;

        // the groups inside each "Geometry" chunk that are switched off
        private static readonly string[] GeometryGroups = { "Furniture", "Side Tables", "Pictures", "Grime", "Fittings", "Stairs" };

        // the groups directly under the house that are switched off
        private static readonly string[] HouseGroups = { "Doors", "Hiding Places", "Page Spawn Points" };

        public static HouseInteriorCuller Instance { get; private set; }

        /// <summary>Whether the rooms are being drawn right now (for the build log).</summary>
        public bool Drawing => drawing;

        /// <summary>How many renderers are switched off right now, i.e. how much
        /// house is left out of the view (for the build log).</summary>
        public int SwitchedOff => switchedOff.Count;

        /// <summary>
        /// Runs before any scene loads. When play mode starts without a domain reload, statics keep
        /// last session's values, so a set AlwaysDraw or a destroyed Instance would otherwise carry
        /// over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            AlwaysDraw = false;
            Instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Hook()
        {
            // Removing before adding keeps exactly one subscription, however many times Hook runs.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // the first scene has already loaded by now, so the active scene
            // is checked here too
            MaybeAdd(SceneManager.GetActiveScene());
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => MaybeAdd(scene);

        private static void MaybeAdd(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return;
            // Only root objects named exactly "Mansion". The component check stops a scene seen
            // twice (active scene plus sceneLoaded) from getting a second culler.
            foreach (var go in scene.GetRootGameObjects())
                if (go.name == "Mansion" && go.GetComponent<HouseInteriorCuller>() == null)
                    go.AddComponent<HouseInteriorCuller>();
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // Renderers this culler switched off would otherwise stay hidden after it is gone.
            Restore();
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Unscaled time, so the checks keep running while the game is paused with timeScale at
            // 0.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + CheckEverySeconds;

            // no camera left (menu, boot, a gap between scenes): nothing is seen,
            // and nothing should stay switched off for it
            bool draw = AlwaysDraw || HouseInteriorRules.ShouldDraw(drawing, NearestCamera());
            // A switch uses up this check, so letting go of leavers never runs on the same pass as
            // SwitchOff.
            if (draw != drawing) { if (draw) Restore(); else SwitchOff(); return; }

            // renderers that have left the house since they were switched off
            // are let go of: only while switched off, and only every few checks
            if (!drawing && ++checks % 4 == 0) LetGoOfLeavers();
        }

        private static float NearestCamera()
        {
            float nearest = float.MaxValue;
            bool any = false;
            // The flat distance of each enabled camera to the footprint, keeping the smallest.
            foreach (var c in Camera.allCameras) { any = true; nearest = Mathf.Min(nearest, HouseInteriorRules.FlatDistance(c.transform.position)); }
            // Zero is below both thresholds, so with no camera ShouldDraw says draw, whatever the
            // current state.
            return any ? nearest : 0f; // none: draw, the same way a restored house behaves
        }

        private List<Renderer> Gather()
        {
            var found = new List<Renderer>();
            // Only the house's direct children are looked at. Groups nested deeper than the listed
            // names are not found.
            foreach (Transform child in transform)
            {
                // the bulk is split into "Geometry" chunks: the groups are
                // looked for inside each of them
                if (child.name.StartsWith(GeometryPrefix))
                {
                    // Group names must match exactly. Inactive renderers are included, so
                    // something switched on later is still covered.
                    foreach (Transform sub in child)
                        if (System.Array.IndexOf(GeometryGroups, sub.name) >= 0)
                            found.AddRange(sub.GetComponentsInChildren<Renderer>(true));
                    continue;
                }
                if (System.Array.IndexOf(HouseGroups, child.name) >= 0)
                    found.AddRange(child.GetComponentsInChildren<Renderer>(true));
            }
            return found;
        }

        private void SwitchOff()
        {
            drawing = false;
            // The list holds only what this pass switched off; Restore has already emptied it.
            switchedOff.Clear();
            foreach (var r in Gather())
            {
                // Renderers that are already forced off are left out of the list, so Restore never
                // draws something that something else hid.
                if (r == null || r.forceRenderingOff) continue; // already off for someone else's reason
                r.forceRenderingOff = true;
                switchedOff.Add(r);
            }
        }

        /// <summary>
        /// Every switched-off renderer that is no longer under the house (a prop
        /// carried away, for one) is drawn again and no longer counted; those
        /// that were destroyed are dropped from the list.
        /// </summary>
        private void LetGoOfLeavers()
        {
            // Walking backwards, so RemoveAt does not skip the next entry.
            for (int i = switchedOff.Count - 1; i >= 0; i--)
            {
                var r = switchedOff[i];
                if (r == null) { switchedOff.RemoveAt(i); continue; }
                // IsChildOf is also true for the house itself, and for anything still anywhere
                // under it.
                if (r.transform.IsChildOf(transform)) continue;
                // left the group: drawn again, and no longer ours to count
                r.forceRenderingOff = false;
                switchedOff.RemoveAt(i);
            }
        }

        private void Restore()
        {
            drawing = true;
            // Destroyed renderers compare equal to null and are skipped.
            foreach (var r in switchedOff)
                if (r != null) r.forceRenderingOff = false;
            switchedOff.Clear();
        }
    }

    /// <summary>The distance rule, kept apart from the scene work so it can be
    /// tested without one.</summary>
    public static class HouseInteriorRules
    {
        /// <summary>Beyond this many metres from the house the interiors are
        /// switched off.</summary>
        public const float DesignedOffBeyond = 70f;

        /// <summary>
        /// ResetStatics puts this back at play start, so a value set by a test does not leak into
        /// the next session.
        /// </summary>
        public static float OffBeyond = DesignedOffBeyond; // tests may move it
        /// <summary>
        /// Hysteresis band: off beyond 70 m, on again only within 55 m. A camera at 60 m keeps
        /// whichever state the house is already in.
        /// </summary>
        public static float OnWithin => OffBeyond - 15f;   // back on a little nearer, so it does not flash

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => OffBeyond = DesignedOffBeyond;

        /// <summary>How far a point is from the house on the ground plane:
        /// inside the footprint is zero, outside it measures to the footprint.
        /// Heights are left out.</summary>
        public static float FlatDistance(Vector3 p)
        {
            // The middle zero makes inside the footprint count as zero. Example: x = 35 gives
            // max(-49, 0, 5) = 5.
            float dx = Mathf.Max(HouseZone.MinX - p.x, 0f, p.x - HouseZone.MaxX);
            float dz = Mathf.Max(HouseZone.MinZ - p.z, 0f, p.z - HouseZone.MaxZ);
            // Example: x = 35, z = 25 gives dx = 5, dz = 5, so the distance is about 7.07 m.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Strict &lt; to stay drawn, &lt;= to come back. Exactly 70 m switches off, exactly 55 m
        /// switches on.
        /// </summary>
        public static bool ShouldDraw(bool drawingNow, float nearestCamera) =>
            drawingNow ? nearestCamera < OffBeyond : nearestCamera <= OnWithin;
    }
}
