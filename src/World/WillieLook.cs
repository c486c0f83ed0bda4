using Husk.Creatures;
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// How Willie carries his drawings. The animator only advances on a new
    /// drawing, and his rig and flat blob shadow are set on each drawing and
    /// held between them.
    /// </summary>
    [RequireComponent(typeof(CartoonFilmLook))]
    public class WillieLook : MonoBehaviour
    {
        private static readonly int Strength = Shader.PropertyToID("_Strength");
        private static readonly int MoonDirection = Shader.PropertyToID("_HuskMoonDirection");

        /// <summary>
        /// How fast the animator plays relative to real time, applied on each
        /// drawing.
        /// </summary>
        public float PlaySpeed { get; set; } = 1f;

        [Tooltip("His skeleton's root, held at the last drawing's place between drawings.")]
        public Transform rig;

        [Tooltip("The flat blob shadow (a square lying on the ground, HUSK/Cartoon Blob).")]
        public Transform blob;

        [Tooltip("The hidden copies of what he can hold.")]
        public GameObject knife, pie, bomb, bananaPeel, tacks;

        Animator animator;
        Renderer blobRenderer;
        MaterialPropertyBlock blobBlock;

        int lastDrawing = int.MinValue;
        float since;
        Vector3 rigLocalPosition, heldRigPosition, blobPosition, blobScale = Vector3.one;
        Quaternion rigLocalRotation, heldRigRotation, blobRotation;

        public WillieHeld Held { get; private set; }

        /// <summary>True on the frame he took a new drawing.</summary>
        public bool DrewThisFrame { get; private set; }

        void Awake()
        {
            animator = GetComponent<Animator>();
            if (rig != null)
            {
                rigLocalPosition = rig.localPosition;
                rigLocalRotation = rig.localRotation;
            }
            if (blob != null)
            {
                blobRenderer = blob.GetComponent<Renderer>();
                blobBlock = new MaterialPropertyBlock();
            }
            // Everything he can hold starts hidden.
            Hold(WillieHeld.None);
        }

        /// <summary>
        /// Show one thing he is holding and hide the rest.
        /// </summary>
        public void Hold(WillieHeld what)
        {
            Held = what;
            Show(knife, what == WillieHeld.Knife);
            Show(pie, what == WillieHeld.Pie);
            Show(bomb, what == WillieHeld.Bomb);
            Show(bananaPeel, what == WillieHeld.BananaPeel);
            Show(tacks, what == WillieHeld.Tacks);
        }

        static void Show(GameObject thing, bool on)
        {
            if (thing != null && thing.activeSelf != on) thing.SetActive(on);
        }

        void Update()
        {
            var tuning = CartoonFilmTuning.Current;

            // The animator stands still between drawings; on a drawing it is
            // run for one frame fast enough to catch up on all the time since
            // the last one.
            int drawing = CartoonFilmLook.Drawing(tuning);
            since += Time.deltaTime;
            // Set here and read in LateUpdate of the same frame.
            DrewThisFrame = drawing != lastDrawing;

            if (animator == null)
            {
                // Without an animator the drawings are still tracked, so DrewThisFrame stays
                // right.
                if (DrewThisFrame) { lastDrawing = drawing; since = 0f; }
                return;
            }

            // A paused frame (deltaTime 0) would divide by zero; time keeps gathering until a real
            // frame.
            if (DrewThisFrame && Time.deltaTime > 0f)
            {
                // "since" includes this frame. At 12 drawings a second and 60 fps it is about five
                // frames' worth, so the speed is about 5 × PlaySpeed for one frame.
                animator.speed = PlaySpeed * since / Time.deltaTime;
                lastDrawing = drawing;
                since = 0f;
            }
            else
            {
                animator.speed = 0f;
            }
        }

        void LateUpdate()
        {
            var tuning = CartoonFilmTuning.Current;

            if (rig != null)
            {
                // With stepPosition off, the rig follows his body every frame.
                if (DrewThisFrame || !tuning.stepPosition)
                {
                    // The local pose is reset and its world place saved, so between drawings the
                    // rig stays still while the body moves.
                    rig.localPosition = rigLocalPosition;
                    rig.localRotation = rigLocalRotation;
                    heldRigPosition = rig.position;
                    heldRigRotation = rig.rotation;
                }
                else
                {
                    rig.SetPositionAndRotation(heldRigPosition, heldRigRotation);
                }
            }

            if (blob != null)
            {
                if (DrewThisFrame || !tuning.stepPosition) PlaceBlob(tuning);
                // The stored place is written every frame, so the blob holds still even when its
                // parent moves.
                blob.SetPositionAndRotation(blobPosition, blobRotation);
                blob.localScale = blobScale;
            }
        }

        void PlaceBlob(CartoonFilmTuning tuning)
        {
            var at = transform.position;

            // The ground at his feet, and how high over it he is.
            var ground = at;
            var normal = Vector3.up;
            // The ray starts 0.5 m above the feet and reaches 60 m down. On a miss the ground is
            // his feet and the normal is straight up.
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down,
                out var hit, 60f, ~0, QueryTriggerInteraction.Ignore))
            {
                ground = hit.point;
                normal = hit.normal;
            }

            float height = Mathf.Max(0f, at.y - ground.y);
            // Full strength on the ground, easing to blobHighShare at blobFadeHeight. With a fade
            // height of 4, the halfway blend is at 2 m.
            float share = Mathf.Lerp(1f, tuning.blobHighShare,
                Mathf.Clamp01(height / tuning.blobFadeHeight));

            // The quad lies on its ground, just above it, and reads from above.
            blobPosition = ground + normal * 0.02f;
            var facing = Vector3.ProjectOnPlane(transform.forward, normal);
            // When he faces along the normal his facing vanishes, so world forward is used
            // instead.
            if (facing.sqrMagnitude < 1e-4f) facing = Vector3.ProjectOnPlane(Vector3.forward, normal);
            // Forward points into the ground, so the quad's visible side faces up.
            blobRotation = Quaternion.LookRotation(-normal, facing);

            float width = tuning.blobSize * share;
            // The blob is 1.25 times longer than it is wide, along his facing.
            blobScale = new Vector3(width, width * 1.25f, 1f);

            // Stretched away from the moon, unless something is over him.
            var away = Vector3.ProjectOnPlane(
                -(Vector3)Shader.GetGlobalVector(MoonDirection), normal);
            bool covered = Physics.Raycast(at + Vector3.up * 2.2f, Vector3.up, 12f,
                ~0, QueryTriggerInteraction.Ignore);
            if (!covered && away.sqrMagnitude > 0.01f && tuning.blobMoonStretch > 1.01f)
            {
                away.Normalize();
                float length = width * 1.25f * tuning.blobMoonStretch;
                blobRotation = Quaternion.LookRotation(-normal, away);
                blobScale = new Vector3(width, length, 1f);
                // The blob moves by half the added length so its near end stays at his feet. Width
                // 1 and stretch 2 give length 2.5 and a shift of 0.625.
                blobPosition += away * (length - width * 1.25f) * 0.5f;
            }

            if (blobRenderer != null)
            {
                // Reading the block first keeps the renderer's other overrides.
                blobRenderer.GetPropertyBlock(blobBlock);
                blobBlock.SetFloat(Strength, share);
                blobRenderer.SetPropertyBlock(blobBlock);
            }
        }
    }
}
