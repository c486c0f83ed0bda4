/*
 * Marks nearby pickups through walls for the local Logan while his sight is active. Update gathers
 * every active pickup of five kinds within sightMetres of his body into a shared list, at most
 * twice a second. OnGUI draws one glowing mark per listed thing through his child camera, using a
 * texture that is built on first use. Both methods check Showing first, so marks appear only while
 * he is alive, in a round and his sight is active.
 */
using System.Collections.Generic;
using Husk.Core;
using Husk.Items;
using Husk.UI;
using UnityEngine;

namespace Husk.Player
{
    /// <summary>
    /// The sight: while it lasts, the local Logan sees a glowing mark over every pickup within
    /// reach, even through walls. The pickups are gathered twice a second, and the marks are
    /// drawn from OnGUI out of a texture that is made once. Nearer things get larger marks, and
    /// the marks fade out over the sight's last seconds.
    /// </summary>
    public class LoganSightMarks : MonoBehaviour
    {
        LoganSanity logan;
        PlayerHealth health;
        /// <summary>
        /// Static, so every instance draws with the one texture, built lazily on the first draw.
        /// </summary>
        static Texture2D glow;

        readonly List<Transform> things = new List<Transform>();
        /// <summary>
        /// Starting far in the past means the first Update in which Showing holds gathers at once,
        /// because unscaledTime minus -99 already exceeds 0.5.
        /// </summary>
        float lookedAt = -99f;

        public int Marked { get; private set; }

        void Awake()
        {
            logan = GetComponent<LoganSanity>();
            health = GetComponent<PlayerHealth>();
        }

        bool Showing => logan != null && health != null && health.enabled && LoganSanity.IAmLogan
            && logan.Sight.Active && GameManager.IsPlaying;

        void Update()
        {
            if (!Showing) { Marked = 0; return; }
            // Unscaled time keeps the refresh going when timeScale changes. Between refreshes
            // OnGUI draws the previous list, so a transform may be destroyed meanwhile, which is
            // why the draw loop skips nulls.
            if (Time.unscaledTime - lookedAt < 0.5f) return;
            lookedAt = Time.unscaledTime;

            things.Clear();
            float reach = LoganTuning.Current.sightMetres;
            Vector3 here = transform.position;
            Add(FindObjectsByType<ItemPickup>(FindObjectsSortMode.None), here, reach);
            Add(FindObjectsByType<ThingPickup>(FindObjectsSortMode.None), here, reach);
            Add(FindObjectsByType<FuelPickup>(FindObjectsSortMode.None), here, reach);
            Add(FindObjectsByType<SprayPickup>(FindObjectsSortMode.None), here, reach);
            Add(FindObjectsByType<ComfortPickup>(FindObjectsSortMode.None), here, reach);
            Marked = things.Count;
        }

        void Add<T>(T[] found, Vector3 here, float reach) where T : Component
        {
            foreach (T c in found)
            {
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                // Squared distances avoid a square root: at the default reach of 150 m, anything
                // up to 22500 square metres passes. Distance is measured from his body, not his
                // camera.
                if ((c.transform.position - here).sqrMagnitude <= reach * reach) things.Add(c.transform);
            }
        }

        void OnGUI()
        {
            // Drawing only on Repaint keeps each mark to one draw per frame instead of one per GUI
            // event.
            if (!Showing || Event.current.type != EventType.Repaint) return;
            Camera cam = GetComponentInChildren<Camera>();
            if (cam == null) return;
            if (glow == null) glow = MakeGlow();

            float s = UiStyle.Scale;
            // Full strength until the last five seconds, then linear: 2.5 s left gives 0.5, and
            // none left gives 0.
            float fade = Mathf.Clamp01(logan.Sight.SecondsLeft / 5f);
            // Breathes between 0.5 and 1.0, with one cycle about every 2.9 seconds.
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 2.2f);
            foreach (Transform thing in things)
            {
                if (thing == null) continue;
                Vector3 p = cam.WorldToScreenPoint(thing.position);
                // z is depth along the camera's forward axis, so anything at 0.2 m or less is
                // behind him or at his eye.
                if (p.z <= 0.2f) continue; // behind him
                float distance = p.z;
                // 46 px up close, shrinking to 14 px at sightMetres or beyond, then scaled by the
                // UI scale. At 75 m of 150 the mark is 30 px.
                float size = Mathf.Lerp(46f, 14f, Mathf.Clamp01(distance / LoganTuning.Current.sightMetres)) * s;
                GUI.color = new Color(1f, 0.72f, 0.32f, 0.85f * pulse * fade);
                // Screen points count y up from the bottom and GUI rects count down from the top,
                // hence the flip. The rect is centred on the point.
                GUI.DrawTexture(new Rect(p.x - size * 0.5f, Screen.height - p.y - size * 0.5f, size, size), glow);
            }
            // Resets the tint so later GUI drawing is not tinted amber.
            GUI.color = Color.white;
        }

        static Texture2D MakeGlow()
        {
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "LoganSightGlow",
            };
            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Maps pixel centres to -1..1, so r is the distance from the middle, and
                    // everything at r of 1 or more, the corners included, is transparent.
                    float u = (x + 0.5f) / 64f * 2f - 1f;
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.Clamp01(1f - r);
                    // Inside r 0.25 the factor rises toward 1.4 at the centre, so a may exceed 1
                    // until the clamp below. Elsewhere it is 0.6: at r 0.5, a is 0.25 × 0.6 =
                    // 0.15.
                    a = a * a * (0.6f + 0.4f * Mathf.Clamp01(1f - r * 4f) * 2f);
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU-side copy, so the pixels cannot be read
            // back afterwards.
            tex.Apply(false, true);
            return tex;
        }
    }
}
