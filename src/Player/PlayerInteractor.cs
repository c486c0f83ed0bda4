using Husk.Core;
using Husk.Items;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.Player
{
    /// <summary>
    /// Finds the thing under the crosshair and, when the interact button is
    /// pressed, tells it.
    ///
    /// The interactor does not know what things are – it only asks
    /// “is this thing IInteractable?”. One interface is all it
    /// takes to add something new to the game.
    /// </summary>
    [RequireComponent(typeof(InputReader))]
    public class PlayerInteractor : MonoBehaviour
    {
        [Tooltip("The camera object. The reach is measured from here, along where it looks.")]
        [SerializeField] private Transform eyes;
        private InputReader input;

        /// <summary>How far behind an interactable trigger a solid interactable
        /// may lie and still be the one that is hit.</summary>
        private const float TriggerGivesWayWithin = 1f;

        [SerializeField] private float reach = 2.2f;

        [Tooltip("How far off-centre (in metres, at the object) you may aim and still count as looking at it.")]
        [SerializeField] private float aimHelpRadius = 0.3f;

        /// <summary>
        /// Static, so every interactor shares these buffers. Each query fills and reads them before
        /// it returns, so no query sees another's hits. Hits past the array length are dropped.
        /// </summary>
        private static readonly RaycastHit[] nearHits = new RaycastHit[32];
        private static readonly RaycastHit[] lineHits = new RaycastHit[16];

        public IInteractable Target { get; private set; }

        private void Awake()
        {
            input = GetComponent<InputReader>();
        }

        private void Update()
        {
            // Cleared first so that every early return below leaves no target for this frame.
            Target = null;
            if (!GameManager.IsPlaying)
            {
                return;
            }

            if (Net.DownedView.WatchingAFriend)
            {
                return;
            }

            // While seated at the card table nothing else is looked at.
            if (Cards.CardTable.LocalSeated)
            {
                return;
            }

            LookForTarget();

            // Pressing interact also starts things. So don't let the press
            // that starts something immediately also use the thing the player is
            // standing in front of.
            if (Target != null && input.InteractPressedThisFrame && !GameManager.ChangedStateThisFrame)
            {
                // Saying who did it lets the object act for that player only.
                Using = this;
                // The finally block puts Using back to null even if Interact throws. Without it, a
                // later unrelated call would still see this interactor as the one acting.
                try
                {
                    Target.Interact();
                }
                finally
                {
                    Using = null;
                }
            }
        }

        /// <summary>The interactor whose Interact() is running right now,
        /// null when nobody's is. Resets on a domain reload.</summary>
        public static PlayerInteractor Using { get; private set; }

        /// <summary>
        /// SubsystemRegistration runs before any scene loads. A value left over from an earlier
        /// play session is cleared even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Using = null;
        }

        public void LookForTarget()
        {
            Target = FindTarget();
        }

        private IInteractable FindTarget()
        {
            Vector3 origin = eyes.position;
            Vector3 direction = eyes.forward;

            // A door that is open still carries its solid collider, and the
            // raycast will prefer that piece to anything standing behind it.
            // If the thing hit is a door that is open, keep it only as the
            // last choice and look for something else past it.
            IInteractable shuttable = null;
            if (FirstThingHit(origin, direction, reach, out RaycastHit nearest))
            {
                var hitByLine = nearest.collider.GetComponentInParent<IInteractable>();
                // An open door is held back as the fallback, and the search goes on past it.
                if (hitByLine is ShutPlace shut && shut.IsOpen)
                {
                    shuttable = hitByLine;
                }
                else if (hitByLine != null)
                {
                    return hitByLine;
                }
            }

            // Thin things can slip past a dead-ahead ray. Anything whose
            // collider comes within aimHelpRadius of the aim line counts, and
            // the closest one to the aim line wins - never something with a
            // wall standing between it and the eyes.
            int count = Physics.SphereCastNonAlloc(origin, aimHelpRadius, direction, nearHits,
                                                   reach, ~0, QueryTriggerInteraction.Collide);

            IInteractable best = null;
            float bestAngle = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                Collider col = nearHits[i].collider;
                var candidate = col.GetComponentInParent<IInteractable>();
                // && binds tighter than ||. Once an open door has been hit, every ShutPlace in the
                // sphere is skipped, the same door included, so the door can only come back
                // through the fallback.
                if (candidate == null || shuttable != null && candidate is ShutPlace)
                {
                    continue;
                }

                Vector3 centre = col.bounds.center;
                // The aim point is the collider's closest point to where the aim line passes the
                // centre's depth, pulled 35% toward the centre. With the closest point at (0,0,2)
                // and the centre at (0,0.4,2), the aim point is (0,0.14,2).
                Vector3 toObject = Vector3.Lerp(col.ClosestPoint(origin + direction * Vector3.Dot(centre - origin, direction)),
                                                centre, 0.35f) - origin;
                if (toObject.sqrMagnitude > reach * reach)
                {
                    continue;
                }

                // If something else stands between us and it, this is
                // not what we mean.
                if (FirstThingHit(origin, toObject.normalized, toObject.magnitude + 0.05f, out RaycastHit blocker) &&
                    blocker.collider.GetComponentInParent<IInteractable>() != candidate)
                {
                    continue;
                }

                float angle = Vector3.Angle(direction, toObject);
                if (angle < bestAngle)
                {
                    bestAngle = angle;
                    best = candidate;
                }
            }

            // The open door wins only when nothing else qualified.
            return best ?? shuttable;
        }

        /// <summary>
        /// The nearest solid thing the sight line hits, ignoring the player's
        /// own colliders. An interactable trigger in front of it is taken
        /// instead - unless the solid thing is itself interactable and lies no
        /// more than TriggerGivesWayWithin behind the trigger.
        /// </summary>
        private bool FirstThingHit(Vector3 origin, Vector3 direction, float distance, out RaycastHit nearest)
        {
            nearest = default;
            float solidAt = float.MaxValue;
            float interactableAt = float.MaxValue;
            var triggerHit = default(RaycastHit);

            int hits = Physics.RaycastNonAlloc(origin, direction, lineHits, distance, ~0,
                                               QueryTriggerInteraction.Collide);

            for (int i = 0; i < hits; i++)
            {
                Collider hit = lineHits[i].collider;

                // The player's own body never blocks or counts as a hit.
                if (hit.transform.IsChildOf(transform))
                {
                    continue;
                }

                if (hit.isTrigger)
                {
                    // Triggers without an IInteractable are passed over entirely and never block
                    // anything.
                    if (lineHits[i].distance < interactableAt &&
                        hit.GetComponentInParent<IInteractable>() != null)
                    {
                        interactableAt = lineHits[i].distance;
                        triggerHit = lineHits[i];
                    }

                    continue;
                }

                if (lineHits[i].distance < solidAt)
                {
                    solidAt = lineHits[i].distance;
                    nearest = lineHits[i];
                }
            }

            // The trigger is taken when it lies in front of the solid, unless the solid is
            // interactable and no more than 1 m behind it. With the trigger at 1.0 m, an
            // interactable solid at 1.8 m is kept and one at 2.5 m gives way.
            if (interactableAt < solidAt && !(solidAt < float.MaxValue &&
                solidAt - interactableAt <= TriggerGivesWayWithin &&
                nearest.collider.GetComponentInParent<IInteractable>() != null))
            {
                nearest = triggerHit;
                solidAt = interactableAt;
            }

            // False when nothing counted was hit within the distance.
            return solidAt < float.MaxValue;
        }
    }
}
