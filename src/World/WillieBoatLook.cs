using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// The boat, drawn a drawing at a time: the paddle wheel turns, the hull
    /// bobs and smoke puffs rise from the stack, all only while she is
    /// `Chugging`. At rest she keeps her place.
    /// </summary>
    [RequireComponent(typeof(CartoonFilmLook))]
    public class WillieBoatLook : MonoBehaviour
    {
        public bool Chugging;

        [Tooltip("What bounces: the hull and everything on it (the Helm goes with it).")]
        public Transform hull;

        [Tooltip("The paddle wheel, turned about its own x axis.")]
        public Transform paddleWheel;

        [Tooltip("The top of the smokestack, where the puffs come from.")]
        public Transform stackTop;

        [Tooltip("The puffs of smoke (hidden while it stands still).")]
        public Transform[] puffs = new Transform[0];

        Vector3 hullRest;
        Quaternion wheelRest;
        float wheelTurns;
        int lastDrawing = int.MinValue;
        float chugTime;

        void Awake()
        {
            if (hull != null) hullRest = hull.localPosition;
            if (paddleWheel != null) wheelRest = paddleWheel.localRotation;
            // The rest pose is drawn at once, so she does not show a stale pose before the first
            // drawing.
            Draw(0f, false);
        }

        void Update()
        {
            var tuning = CartoonFilmTuning.Current;
            // Time advances only while chugging, so a restart picks the wheel, bounce and puffs up
            // where they stopped.
            if (Chugging) chugTime += Time.deltaTime;

            int drawing = CartoonFilmLook.Drawing(tuning);
            // Nothing moves between drawings; each part holds its last drawn place.
            if (drawing == lastDrawing) return;
            lastDrawing = drawing;

            wheelTurns = chugTime * tuning.wheelTurnsPerSecond;
            Draw(chugTime, Chugging);
        }

        void Draw(float time, bool going)
        {
            var tuning = CartoonFilmTuning.Current;

            if (paddleWheel != null)
                paddleWheel.localRotation = wheelRest *
                    Quaternion.AngleAxis(360f * wheelTurns, Vector3.right);

            if (hull != null)
            {
                // Never below its own level: the hull is lifted, it does not
                // sink.
                float up = going
                    ? Mathf.Abs(Mathf.Sin(Mathf.PI * time * tuning.boatBouncesPerSecond)) * tuning.boatBounce
                    : 0f;
                hull.localPosition = hullRest + Vector3.up * up;
            }

            for (int i = 0; i < puffs.Length; i++)
            {
                var puff = puffs[i];
                if (puff == null) continue;

                // Checking the rate here also keeps the division for life from being by zero.
                bool showing = going && stackTop != null && tuning.puffsPerSecond > 0f;
                if (puff.gameObject.activeSelf != showing) puff.gameObject.SetActive(showing);
                if (!showing) continue;

                // Each puff rises at its own phase up the stack, widening as
                // it goes.
                float life = puffs.Length / tuning.puffsPerSecond;
                float age = Mathf.Repeat(time / life + (float)i / puffs.Length, 1f);
                puff.position = stackTop.position
                    + Vector3.up * (age * tuning.puffRise)
                    - transform.forward * (age * tuning.puffRise * 0.6f);
                puff.localScale = Vector3.one *
                    (tuning.puffSize * Mathf.Lerp(0.25f, 1f, Mathf.Sqrt(age)));
            }
        }
    }
}
