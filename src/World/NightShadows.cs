using System.Collections.Generic;
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// Marks the root of a building whose renderers together cast one box of
    /// moon shadow. <see cref="Box"/> is the bounds of every renderer beneath
    /// it, leaving out particles, lines and trails, cut to
    /// <see cref="heightShare"/> of its height and pulled in by
    /// <see cref="pullIn"/> on each side.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public class NightShadowCaster : MonoBehaviour
    {
        [Tooltip("How much of the building's measured height the shadow's box has " +
            "(a pitched roof does not fill its whole box).")]
        [Range(0.3f, 1f)]
        public float heightShare = 0.85f;

        [Tooltip("Pull the box in from each side by this share of its width: " +
            "for round things such as silos.")]
        [Range(0f, 0.4f)]
        public float pullIn;

        Bounds box;
        bool measured;

        /// <summary>World bounds of the cast, measured lazily.</summary>
        public Bounds Box
        {
            get
            {
                // Measured once per enable; later moves or changes to the renderers are not seen
                // until the component is enabled again.
                if (!measured) Measure();
                return box;
            }
        }

        void OnEnable()
        {
            measured = false;
            NightShadows.Add(this);
        }

        void OnDisable()
        {
            NightShadows.Remove(this);
        }

        void Measure()
        {
            measured = true;
            bool any = false;
            Bounds b = new Bounds(transform.position, Vector3.zero);
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                // The first renderer seeds the bounds so the pivot point is not swept in.
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            // With no renderers, a 2 m cube standing on the pivot.
            if (!any) b = new Bounds(transform.position + Vector3.up, new Vector3(2f, 2f, 2f));

            Vector3 ext = b.size;
            Vector3 min = b.min, max = b.max;
            // Keeps the bottom and cuts the top: size 10 x 8 x 6 with heightShare 0.85 and pullIn
            // 0.1 gives height 6.8, width 8 and depth 4.8.
            max.y = min.y + ext.y * heightShare;
            min.x += ext.x * pullIn; max.x -= ext.x * pullIn;
            min.z += ext.z * pullIn; max.z -= ext.z * pullIn;
            box = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    /// <summary>
    /// The active casters, and up to <see cref="Max"/> of them nearest the
    /// camera packed for the shader as their boxes' min and max corners.
    /// </summary>
    public static class NightShadows
    {
        public const int Max = 16;

        static readonly List<NightShadowCaster> casters = new List<NightShadowCaster>();
        static readonly Vector4[] mins = new Vector4[Max];
        static readonly Vector4[] maxs = new Vector4[Max];
        static readonly float[] distances = new float[Max];

        static readonly int MinId = Shader.PropertyToID("_HuskShadowMin");
        static readonly int MaxId = Shader.PropertyToID("_HuskShadowMax");
        static readonly int CountId = Shader.PropertyToID("_HuskShadowCount");
        static readonly int ParamsId = Shader.PropertyToID("_HuskShadow");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            casters.Clear();
            Listed = 0;
            Limit = Max;
            Shader.SetGlobalFloat(CountId, 0f);
        }

        public static void Add(NightShadowCaster c)
        {
            if (c != null && !casters.Contains(c)) casters.Add(c);
        }

        public static void Remove(NightShadowCaster c)
        {
            casters.Remove(c);
        }

        /// <summary>
        /// Caps how many of the listed casters reach the shader.
        /// </summary>
        public static int Limit = Max;

        /// <summary>How many casters were sent to the shader at the last push.</summary>
        public static int Listed { get; private set; }

        public static Bounds BoxOf(int i)
        {
            // Only valid below Listed; later entries are left from earlier pushes.
            return new Bounds((mins[i] + maxs[i]) * 0.5f, maxs[i] - mins[i]);
        }

        /// <summary>Called from the globals push: arranges the nearest.</summary>
        public static void Push(NightTuning tuning, Vector3 from)
        {
            int n = 0;
            // With moon shadows off the count is 0, but the parameters are still pushed.
            if (tuning.moonShadows)
            {
                // Backwards so that removing destroyed casters skips none.
                for (int i = casters.Count - 1; i >= 0; i--)
                {
                    NightShadowCaster c = casters[i];
                    if (c == null) { casters.RemoveAt(i); continue; }
                    if (!c.isActiveAndEnabled) continue;
                    Bounds b = c.Box;
                    // Distance to the box, not its centre; 0 when the camera is inside it.
                    float d = b.SqrDistance(from);
                    // small sorted insert, distance first
                    int k = n;
                    while (k > 0 && distances[k - 1] > d) k--;
                    // Sixteen nearer casters are already listed, so this one is dropped.
                    if (k >= Max) continue;
                    // Starting at Max - 1 when the list is full lets the farthest fall off.
                    for (int j = Mathf.Min(n, Max - 1); j > k; j--)
                    {
                        mins[j] = mins[j - 1]; maxs[j] = maxs[j - 1]; distances[j] = distances[j - 1];
                    }
                    mins[k] = b.min; maxs[k] = b.max; distances[k] = d;
                    if (n < Max) n++;
                }
            }

            // Limit applies after sorting, so it keeps the nearest; values outside 0 to Max are
            // clamped.
            n = Mathf.Min(n, Mathf.Clamp(Limit, 0, Max));
            Listed = n;
            Shader.SetGlobalVectorArray(MinId, mins);
            Shader.SetGlobalVectorArray(MaxId, maxs);
            Shader.SetGlobalFloat(CountId, n);
            Shader.SetGlobalVector(ParamsId, new Vector4(tuning.shadowStrength,
                tuning.shadowSoftness, tuning.footDarkness, tuning.rimLight));
        }
    }
}
