using Husk.Audio;
using Husk.Core;
using Husk.Net;
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// The back door of the storm cellar tunnel, barred from the other side. Once the bar is lifted
    /// the door unlocks, and the bar drops from the frame with a thud heard all over the house.
    /// </summary>
    [RequireComponent(typeof(Door))]
    public class BarredDoor : MonoBehaviour
    {
        public const string ObjectName = "Barred Door (storm cellar tunnel)";
        public const string BarredPrompt = "It's barred from the other side.";

        [Tooltip("The bar across the door, on the tunnel side. It falls to the floor when the bar is lifted.")]
        [SerializeField] Transform bar;
        [Tooltip("How far the sound of the bar dropping carries, in metres: far enough to be heard all over the house.")]
        [SerializeField] float heardFrom = 70f;

        Door door;
        bool lifted;
        Vector3 barStart;
        Quaternion barStartTurn;
        float fall = -1f;   // seconds the bar has been falling; negative until it falls

        /// <summary>True once the bar has been taken up.</summary>
        public bool Lifted => lifted;

        public static BarredDoor Instance { get; private set; }

        /// <summary>
        /// How many times the bar has been heard dropping since this door woke (cleared in Awake).
        /// </summary>
        public static int DropsHeard { get; private set; }

        void Awake()
        {
            Instance = this;
            door = GetComponent<Door>();
            door.locked = true;
            door.lockedPrompt = BarredPrompt;
            // The count is static, so every BarredDoor that wakes sets it back to zero.
            DropsHeard = 0;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            // A bar that should already be up within the first three seconds of the level goes
            // down silently, with no thud and no count in DropsHeard.
            if (!lifted && ShouldLift()) Lift(Time.timeSinceLevelLoad < 3f);
            if (fall >= 0f) DropTheBar();
        }

        /// <summary>
        /// Solo, the bar comes up once the front door has been opened
        /// (<see cref="GameManager.FrontDoorOpened"/>). Online, it follows the shared co-op flag
        /// (see <see cref="CoopRun.CellarBarLifted"/>).
        /// </summary>
        static bool ShouldLift()
        {
            if (GameManager.Online)
            {
                var coop = CoopRun.Instance;
                return coop != null && coop.IsSpawned && coop.CellarBarLifted.Value;
            }
            return GameManager.Instance != null && GameManager.Instance.FrontDoorOpened;
        }

        /// <summary>
        /// Takes the bar up. <paramref name="quietly"/> puts the bar straight down on the floor with no
        /// sound; otherwise the bar drops to the floor and the house hears it.
        /// </summary>
        public void Lift(bool quietly)
        {
            if (lifted) return;
            lifted = true;
            door.locked = false;
            if (bar != null)
            {
                barStart = bar.position;
                barStartTurn = bar.rotation;
                // 99 puts the first DropTheBar past the clamp, so the bar lands at its final pose
                // in one frame, and the fall then ends.
                fall = quietly ? 99f : 0f;      // past the fall: it is already down
            }
            if (quietly) return;
            DropsHeard++;
            var camera = Camera.main;
            // Only a camera above y = -1 gets 1400 for the sixth argument; with no main camera, or
            // a lower one, it gets 0.
            bool muffled = camera != null && camera.transform.position.y > -1f;
            OneShotAudio.Play(BarDropSound.Make("Bar Drop", 73), transform.position + Vector3.up,
                1f, 1f, heardFrom, muffled ? 1400f : 0f, 1f, SoundKind.Effects);
        }

        void DropTheBar()
        {
            fall += Time.deltaTime;
            float length = 1f;
            // t reaches 1 after 0.42 s. The drop follows t squared while the slide back is linear,
            // so at 0.21 s the bar is 0.25 m down and 0.09 m back.
            float t = Mathf.Clamp01(fall / 0.42f);
            bar.position = barStart + Vector3.down * length * t * t + Vector3.back * 0.18f * t;
            bar.rotation = barStartTurn * Quaternion.Euler(0f, 0f, 6f * t);
            // The bar holds its final pose until one second has passed; after that, Update stops
            // moving it.
            if (fall > 1f) fall = -1f;
        }
    }
}
