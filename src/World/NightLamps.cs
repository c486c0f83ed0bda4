/*
 * Keeps lists of scene lights and yard lamps, and on each Push packs the nearest of them, up to
 * Max, to a given point into fixed shader arrays sorted by squared distance. Components join and
 * leave through Add and Remove, and Push prunes destroyed entries. Ordinary lights carry w = 0 in
 * their colour and yard lamps w = 1. Yard lamps share one colour, intensity and range from the
 * tuning, dimmed by a common flicker. Shining and the global count say how many leading slots are
 * live; later slots keep stale data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// The set of lights and yard lamps, and the nearest few packed for the
    /// shader: up to eight, nearest the camera first, their range stored in
    /// <c>.w</c>.
    /// </summary>
    public static class NightLamps
    {
        public const int Max = 8;

        static readonly List<Light> lights = new List<Light>();

        static readonly List<YardLight> yardLights = new List<YardLight>();

        /// <summary>
        /// Parallel arrays indexed by rank, with slot 0 nearest; distances holds squared distances,
        /// used only for ordering.
        /// </summary>
        static readonly Vector4[] positions = new Vector4[Max];
        static readonly Vector4[] colours = new Vector4[Max];
        static readonly float[] distances = new float[Max];

        static readonly int PosId = Shader.PropertyToID("_HuskLampPos");
        static readonly int ColourId = Shader.PropertyToID("_HuskLampColour");
        static readonly int CountId = Shader.PropertyToID("_HuskLampCount");

        /// <summary>
        /// Runs at play start before scenes load, so registrations and the shader count do not
        /// carry over between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            lights.Clear();
            yardLights.Clear();
            Shining = 0;
            Shader.SetGlobalFloat(CountId, 0f);
        }

        public static void Add(Light light)
        {
            if (light != null && !lights.Contains(light)) lights.Add(light);
        }

        public static void Remove(Light light)
        {
            lights.Remove(light);
        }

        public static void Add(YardLight lamp)
        {
            if (lamp != null && !yardLights.Contains(lamp)) yardLights.Add(lamp);
        }

        public static void Remove(YardLight lamp)
        {
            yardLights.Remove(lamp);
        }

        public static int Shining { get; private set; }

        /// <summary>
        /// Drops the range in w; only meaningful for i below Shining.
        /// </summary>
        public static Vector3 PositionOf(int i) { return positions[i]; }
        public static Vector4 ColourOf(int i) { return colours[i]; }

        /// <summary>The yard lamps' flicker.</summary>
        public static float Wave(float time)
        {
            // A product of two sines, so it stays within -1 to 1.
            return Mathf.Sin(time * 23f + Mathf.Sin(time * 3.1f) * 4f)
                 * Mathf.Sin(time * 7.7f + 1.3f);
        }

        public static void Push(NightTuning tuning, Vector3 from)
        {
            int n = 0;

            // Walks backwards so RemoveAt on a destroyed light does not skip the next entry.
            for (int i = lights.Count - 1; i >= 0; i--)
            {
                Light li = lights[i];
                if (li == null) { lights.RemoveAt(i); continue; }
                if (!li.enabled || !li.gameObject.activeInHierarchy || li.intensity <= 0.001f) continue;
                Color c = li.color.linear * (li.intensity * tuning.lampStrength);
                Place(ref n, li.transform.position, li.range, new Vector4(c.r, c.g, c.b, 0f), from);
            }

            for (int i = yardLights.Count - 1; i >= 0; i--)
            {
                YardLight lamp = yardLights[i];
                if (lamp == null) { yardLights.RemoveAt(i); continue; }
                if (!lamp.isActiveAndEnabled) continue;
                // 0.5 * (1 + Wave) runs from 0 to 1, so fade runs from 1 down to 1 -
                // yardLightFlicker; with flicker 0.4 it swings between 0.6 and 1.
                float fade = 1f - tuning.yardLightFlicker * 0.5f * (1f + Wave(Time.timeSinceLevelLoad));
                Color c = tuning.yardLightColour.linear * (tuning.yardLightIntensity * fade);
                Place(ref n, lamp.transform.position, tuning.yardLightRange,
                    new Vector4(c.r, c.g, c.b, 1f), from);
            }

            Shining = n;
            Shader.SetGlobalVectorArray(PosId, positions);
            Shader.SetGlobalVectorArray(ColourId, colours);
            Shader.SetGlobalFloat(CountId, n);
        }

        /// <summary>Keeps the nearest <see cref="Max"/>, sorted.</summary>
        static void Place(ref int n, Vector3 at, float range, Vector4 colour, Vector3 from)
        {
            float d = (at - from).sqrMagnitude;
            // Insertion point: i steps back past every entry farther than d. If the list is full
            // and d is no nearer than the last entry, i stays at Max and the lamp is dropped.
            int i = n;
            while (i > 0 && distances[i - 1] > d) i--;
            if (i >= Max) return;
            // Shifts entries above i up by one; when full, starting at Max - 1 lets the farthest
            // fall off the end. With n = 8 and i = 7, nothing shifts and slot 7 is overwritten.
            for (int k = Mathf.Min(n, Max - 1); k > i; k--)
            {
                positions[k] = positions[k - 1];
                colours[k] = colours[k - 1];
                distances[k] = distances[k - 1];
            }
            positions[i] = new Vector4(at.x, at.y, at.z, range);
            colours[i] = colour;
            distances[i] = d;
            if (n < Max) n++;
        }
    }
}
