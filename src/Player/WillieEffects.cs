using Husk.Creatures;
using UnityEngine;

namespace Husk.Player
{
    public class WillieEffects : MonoBehaviour
    {
        // Statics die with the player over scene loads in a host+client process.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            mine = null;
            pieTexture = null;
            sootTexture = null;
        }

        static WillieEffects mine;
        PlayerController controller;
        WillieTuning tuning;

        float pieLeft, pieFor;
        float sootLeft, sootFor;
        float slipLeft;
        float jolt;
        float tacksUntil;
        int joltSeed;

        public float PieLeft { get { return pieLeft; } }
        public float SootLeft { get { return sootLeft; } }
        public float SlipLeft { get { return slipLeft; } }
        public bool Slowed { get { return Time.time < tacksUntil; } }
        public float JoltLeft { get { return jolt; } }

        public int Pies { get; private set; }
        public int Soots { get; private set; }
        public int Slips { get; private set; }
        public int Jolts { get; private set; }

        public static WillieEffects Mine
        {
            get
            {
                // A destroyed component compares equal to null under Unity, so a stale one is
                // looked up again.
                if (mine != null) { return mine; }
                PlayerController p = LocalPlayer.Controller;
                if (p == null) { return null; }
                mine = p.GetComponent<WillieEffects>();
                if (mine == null) { mine = p.gameObject.AddComponent<WillieEffects>(); }
                return mine;
            }
        }

        public static void OnMe(WillieEffect effect)
        {
            WillieEffects w = Mine;
            if (w == null) { return; }
            switch (effect)
            {
                case WillieEffect.Jolt: w.Jolted(); break;
                case WillieEffect.Pie: w.Pied(); break;
                // Soot also jolts, so it counts in both Soots and Jolts.
                case WillieEffect.Soot: w.Sooted(); w.Jolted(); break;
                case WillieEffect.Slip: w.Slipped(); break;
            }
        }

        public static void InTacks()
        {
            WillieEffects w = Mine;
            // Stays slowed only while this keeps being called within 0.15 s of the last call.
            if (w != null) { w.tacksUntil = Time.time + 0.15f; }
        }

        void Awake()
        {
            controller = GetComponent<PlayerController>();
            tuning = WillieTuning.Load();
        }

        void OnDestroy()
        {
            // Only clear the shared one if it is this, so a newer player's copy survives.
            if (mine == this) { mine = null; }
            // Give the body back clean.
            if (controller != null) { controller.MoveScale = 1f; controller.Jolt = Vector3.zero; }
        }

        void Jolted() { jolt = 0.45f; joltSeed++; Jolts++; }
        void Pied() { pieFor = pieLeft = tuning.pieSeconds; Pies++; }
        void Sooted() { sootFor = sootLeft = tuning.sootSeconds; Soots++; }

        void Slipped()
        {
            if (slipLeft > 0f) { return; }  // already sliding - one slip at a time, a second is not more
            slipLeft = tuning.slipSeconds;
            // Max keeps a stronger jolt already running. On its own, 0.3 starts the shake at life
            // 0.67.
            jolt = Mathf.Max(jolt, 0.3f);
            Slips++;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            pieLeft = Mathf.Max(0f, pieLeft - dt);
            sootLeft = Mathf.Max(0f, sootLeft - dt);
            slipLeft = Mathf.Max(0f, slipLeft - dt);
            jolt = Mathf.Max(0f, jolt - dt);
            // Timers keep running without a controller, so gags expire even while there is no body
            // to move.
            if (controller == null) { return; }

            float moveScale = 1f;
            if (slipLeft > 0f)
            {
                // Full stop for the first two thirds of the slip, then speed ramps back to 1 over
                // the last third. With slipSeconds 3, the player is held for 2 s; at slipLeft 0.5,
                // moveScale = 1 - 0.5/0.99 ≈ 0.49. The 0.01 floor keeps a zero slipSeconds from dividing
                // by zero.
                moveScale = Mathf.Clamp01(1f - slipLeft / Mathf.Max(0.01f, tuning.slipSeconds * 0.33f));
            }
            // Min, so standing in tacks never loosens a slip's hold.
            if (Slowed) { moveScale = Mathf.Min(moveScale, tuning.tacksSlowShare); }
            controller.MoveScale = moveScale;

            Vector3 off = Vector3.zero;

            if (jolt > 0f)
            {
                // 0.45 must match the value set in Jolted, so life runs from 1 down to 0. Squaring
                // it eases the shake out.
                float life = jolt / 0.45f;
                // The seed bumps on each jolt, so back-to-back jolts shake from a different phase.
                float s = Time.time * 47f + joltSeed * 3.1f;
                off += new Vector3(Mathf.Sin(s) * 3.5f, Mathf.Sin(s * 1.3f + 1f) * 2.5f, Mathf.Sin(s * 0.7f + 2f) * 4f) * life * life;
            }

            if (slipLeft > 0f)
            {
                float u = 1f - slipLeft / tuning.slipSeconds;
                // u runs 0 to 1 across the slip, and the sine peaks halfway, so the tumble leans
                // furthest mid-slip and is upright at both ends.
                off += new Vector3(-12f, 0f, 8f) * Mathf.Sin(Mathf.PI * Mathf.Clamp01(u));
            }

            controller.Jolt = off;
        }

        // ---- The gags, on screen -------------------------------------------------------
        // Screen space, over everything: a pie is in the face, and soot is between you
        // and the room. Drawn only under IMGUI repaint.
        void OnGUI()
        {
            // OnGUI runs several times per frame. Drawing only once per repaint keeps the overlays
            // from stacking.
            if (Event.current.type != EventType.Repaint) { return; }
            if (pieLeft <= 0f && sootLeft <= 0f) { return; }

            GUI.depth = 5;
            Rect full = new Rect(0f, 0f, Screen.width, Screen.height);
            Color was = GUI.color;

            if (sootLeft > 0f)
            {
                if (sootTexture == null) { sootTexture = Paint(false); }
                // Full strength until half the soot time is left, then fades. With sootFor 4,
                // alpha is 0.5 at sootLeft 1.
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(sootLeft / (sootFor * 0.5f)));
                GUI.DrawTexture(full, sootTexture, ScaleMode.StretchToFill, true);
            }

            if (pieLeft > 0f)
            {
                if (pieTexture == null) { pieTexture = Paint(true); }
                // Hangs on down to the last a third of it - a gag that falls off all at
                // once is not one yet.
                float a = Mathf.Clamp01(pieLeft / (pieFor / 3f));
                GUI.color = new Color(1f, 1f, 1f, a);
                GUI.DrawTexture(full, pieTexture, ScaleMode.StretchToFill, true);
            }

            // Restore the tint so later IMGUI drawing is not faded.
            GUI.color = was;
        }

        // One small texture, scaled up with linear filtering.
        static Texture2D pieTexture, sootTexture;

        static Texture2D Paint(bool pie)
        {
            const int w = 128, h = 72;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;

            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Screen-relative coordinates, so the vignette sits around the edge
                    // and not the texture's corners.
                    float dx = (x + 0.5f) / w * 2f - 1f;
                    float dy = (y + 0.5f) / h * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Different offsets give pie and soot unrelated noise patterns.
                    float n = Mathf.PerlinNoise(x * 0.09f + (pie ? 3f : 11f), y * 0.09f + 7f);
                    float a;
                    byte v;

                    if (pie)
                    {
                        // Cream: a vignette with noise eaten out of it.
                        a = Mathf.Clamp01(1.5f - r * 0.9f + (n - 0.5f) * 1.2f);
                        v = (byte)(238f + n * 17f);
                    }
                    else
                    {
                        // Soot: thick at the edges, a clearer window in the middle.
                        a = Mathf.Clamp01((r - 0.25f) * 1.4f + (n - 0.45f) * 1.6f) * 0.92f;
                        v = (byte)(12f + n * 20f);
                    }

                    px[y * w + x] = new Color32(v, v, v, (byte)(a * 255f));
                }
            }

            t.SetPixels32(px);
            // Nothing shows until the pixels are uploaded.
            t.Apply();
            return t;
        }
    }
}
