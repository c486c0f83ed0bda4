using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// Out where the sky is, lets the sky shine on an NPC; in a confined place, where walls are near,
    /// the sky light fades out, and back under the sky it fades in again. The amount is written as
    /// _Outdoors into a property block on each of the body's renderers.
    /// </summary>
    public class BodyLighting : MonoBehaviour
    {
        public enum Where { Auto, Inside, Outside }

        [Tooltip("Auto: work it out from the walls around. Inside / Outside: force it.")]
        public Where mode = Where.Auto;

        [Tooltip("How high above the feet the rays look for walls (above furniture, people and most vehicles).")]
        public float probeHeight = 1.9f;

        [Tooltip("A wall nearer than this counts, in metres.")]
        public float wallReach = 12f;

        [Tooltip("How many of the eight rays must find a wall for it to count as inside.")]
        [Range(1, 8)]
        public int wallsForInside = 5;

        [Tooltip("Seconds to fade between inside and outside.")]
        public float fadeSeconds = 0.5f;

        [Tooltip("Seconds between looks (the rays are cheap, but there is no need every frame).")]
        public float lookEvery = 0.25f;

        static readonly int OutdoorsId = Shader.PropertyToID("_Outdoors");

        Renderer[] renderers;
        MaterialPropertyBlock block;
        float shown = -1f;
        float target;
        float nextLook;

        /// <summary>How much the sky shines on the body now: near 1 out under the sky, near 0 under a roof.</summary>
        public float Outdoors => Mathf.Max(0f, shown);

        /// <summary>True while the last look found the body under a roof.</summary>
        public bool UnderARoof { get; private set; }

        void OnEnable()
        {
            // Inactive renderers are included. The list is taken only here, so renderers added
            // later are not written until the next enable.
            renderers = GetComponentsInChildren<Renderer>(true);
            block ??= new MaterialPropertyBlock();
            // Negative means nothing has been written yet: the next LateUpdate looks at once and
            // snaps straight to the target with no fade.
            shown = -1f;
            nextLook = 0f;
        }

        void LateUpdate()
        {
            if (shown < 0f || Time.time >= nextLook)
            {
                nextLook = Time.time + lookEvery;
                UnderARoof = mode == Where.Inside || (mode == Where.Auto && WallsAround(transform.position) >= wallsForInside);
                target = UnderARoof ? 0f : 1f;
            }

            // A full fade from 0 to 1 takes fadeSeconds, 0.5 s by default. The 0.01 floor stops a
            // zero or negative setting from dividing by zero.
            float next = shown < 0f ? target : Mathf.MoveTowards(shown, target, Time.deltaTime / Mathf.Max(0.01f, fadeSeconds));
            // Once the fade settles, the renderers' property blocks are left alone.
            if (next == shown) return;
            shown = next;
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;
                // The block is read back first, so other values already on that renderer's block
                // survive.
                renderer.GetPropertyBlock(block);
                block.SetFloat(OutdoorsId, shown);
                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>How many of the eight compass rays, from <see cref="probeHeight"/> above the feet, hit something within <see cref="wallReach"/>.</summary>
        public int WallsAround(Vector3 feet)
        {
            Vector3 middle = feet + Vector3.up * probeHeight;
            int walls = 0;
            for (int ray = 0; ray < 8; ray++)
            {
                // There are eight level rays, 45 degrees apart. They test the default raycast
                // layers, and triggers never count as walls.
                float compass = ray * Mathf.PI / 4f;
                Vector3 direction = new Vector3(Mathf.Cos(compass), 0f, Mathf.Sin(compass));
                if (Physics.Raycast(middle, direction, wallReach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) walls++;
            }
            return walls;
        }
    }
}
