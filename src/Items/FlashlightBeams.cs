using System.Collections.Generic;
using UnityEngine;

namespace Husk.Items
{
    /// <summary>The torch and lamp beams, published to shaders as global arrays: up to Max at once, each with its position and range, direction and cone cosine, and colour.</summary>
    public static class FlashlightBeams
    {
        /// <summary>
        /// The arrays are always pushed at length Max. Only the first _HuskBeamCount entries are
        /// written this frame, and the rest keep older values.
        /// </summary>
        public const int Max = 4;
        private static readonly List<Light> beams = new List<Light>();
        private static readonly Dictionary<Light, float> outdoorScale = new Dictionary<Light, float>();
        private static readonly Vector4[] positions = new Vector4[Max], directions = new Vector4[Max], colours = new Vector4[Max];
        // The frame last pushed, so each frame pushes once.
        private static int pushedOn = -1;
        private static readonly int PosId = Shader.PropertyToID("_HuskBeamPos");
        private static readonly int DirId = Shader.PropertyToID("_HuskBeamDir");
        private static readonly int ColourId = Shader.PropertyToID("_HuskBeamColour");
        private static readonly int CountId = Shader.PropertyToID("_HuskBeamCount");

        /// <summary>
        /// This runs before the first scene loads, so beams from an earlier play session are gone
        /// even without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            beams.Clear(); outdoorScale.Clear(); pushedOn = -1;
            Shader.SetGlobalFloat(CountId, 0f);
        }

        /// <summary>Register a beam; outdoorShare scales its colour when it is pushed.</summary>
        public static void Add(Light beam, float outdoorShare = 1f)
        {
            if (beam == null) return;
            if (!beams.Contains(beam)) beams.Add(beam);
            // Adding a beam again only updates its share; it is never listed twice.
            outdoorScale[beam] = outdoorShare;
        }
        public static void Remove(Light beam)
        {
            beams.Remove(beam);
            outdoorScale.Remove(beam);
        }

        /// <summary>How many beams were pushed this frame.</summary>
        public static int Shining { get; private set; }

        /// <summary>Publish every active beam for the frame, once.</summary>
        public static void Push(float outdoorStrength)
        {
            // Later calls in the same frame are ignored, including their outdoorStrength.
            if (pushedOn == Time.frameCount) return;
            pushedOn = Time.frameCount;
            int n = 0;
            // Walking backwards lets RemoveAt drop an entry without skipping the next. Beams added
            // last take the slots first.
            for (int i = beams.Count - 1; i >= 0; i--)
            {
                var b = beams[i];
                // Destroyed without going through Remove: dropped.
                if (b == null) { beams.RemoveAt(i); continue; }
                // Beams past Max are skipped this frame but stay registered.
                if (!b.enabled || !b.gameObject.activeInHierarchy || n >= Max) continue;
                var t = b.transform;
                // W of a direction is the cosine of half the cone angle.
                positions[n] = new Vector4(t.position.x, t.position.y, t.position.z, b.range);
                directions[n] = new Vector4(t.forward.x, t.forward.y, t.forward.z, Mathf.Cos(b.spotAngle * 0.5f * Mathf.Deg2Rad));
                // The beam's outdoor share, or one if it has none.
                bool known = outdoorScale.TryGetValue(b, out float share);
                // For example, intensity 2, share 0.5 and outdoorStrength 0.8 scale the colour by
                // 0.8.
                Color c = b.color * b.intensity * (known ? share : 1f) * outdoorStrength;
                colours[n] = new Vector4(c.r, c.g, c.b, 1f);
                n++;
            }
            Shining = n;
            Shader.SetGlobalVectorArray(PosId, positions);
            Shader.SetGlobalVectorArray(DirId, directions);
            Shader.SetGlobalVectorArray(ColourId, colours);
            Shader.SetGlobalFloat(CountId, n);
        }
    }
}
