using System.Collections.Generic;
using Husk.Core;
using Husk.Player;
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// A ladder that the local player climbs.
    ///
    /// It is a rule over space rather than a body of its own: the foot is this
    /// object's position and the top is a point set in its own space. While not
    /// climbing, pressing E on one within reach starts the climb; while climbing
    /// it, E lets go. The climbing itself is the player controller's.
    /// </summary>
    public class Ladder : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// All is static and survives play sessions without a domain reload, so it is emptied at
        /// play start.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => All.Clear();

        public static readonly List<Ladder> All = new List<Ladder>();

        // in the ladder's own space: the feet at the bottom are the transform's own
        // origin, the feet at the top are a point above it, and the step-off point
        // is a little further out past the top
        [Tooltip("Where the climber's feet are at the top of the climb, in this object's space.")]
        [SerializeField] private Vector3 top = new Vector3(0f, 3f, 0f);
        [Tooltip("Where the feet are once stepped off at the top, in this object's space.")]
        [SerializeField] private Vector3 topExit = new Vector3(0f, 3.1f, 0.6f);

        [Tooltip("A short name for tests and the build log (\"Barn hay hole\").")]
        public string label = "Ladder";

        private void OnEnable()
        {
            // The check keeps the list from holding a ladder twice.
            if (!All.Contains(this)) All.Add(this);
        }
        private void OnDisable() => All.Remove(this);

        // called by whatever builds it, with the top points in world space
        public void Setup(string name, Vector3 topWorld, Vector3 topExitWorld)
        {
            label = name;
            // Stored in the ladder's own space, so moving or turning the ladder carries its top
            // points with it.
            top = transform.InverseTransformPoint(topWorld);
            topExit = transform.InverseTransformPoint(topExitWorld);
        }

        /// <summary>Feet on the rungs at the bottom.</summary>
        public Vector3 Foot => transform.position;

        /// <summary>Feet on the rungs at the top.</summary>
        public Vector3 Top => transform.TransformPoint(top);

        /// <summary>Feet set off to the other side at the top, for getting off.</summary>
        public Vector3 TopExit => transform.TransformPoint(topExit);

        public float Length => Vector3.Distance(Foot, Top);

        /// <summary>The climber's facing: the ladder's own forward, flattened,
        /// when it has one, else the world's forward.</summary>
        public Vector3 Facing
        {
            get
            {
                var f = Vector3.forward;
                var ours = transform.forward; ours.y = 0;
                // A ladder facing straight up or down flattens to nearly zero, so the world's
                // forward is used instead.
                if (ours.sqrMagnitude >= 1e-6f) f = ours.normalized;
                return f;
            }
        }

        public Vector3 PointAt(float along) => LadderPath.PointAt(Foot, Top, along);

        public string Prompt
        {
            get
            {
                var local = LocalPlayer.Controller;
                // With no local player, no prompt.
                if (local == null) return "";
                if (local.ClimbingLadder == this) return "E: let go";
                if (local.ClimbingLadder != null) return ""; // up another one: no prompt on this one
                // The prompt shows only within 1.3 m of the ladder's span, as LadderPath measures
                // it.
                if (!LadderPath.InReach(Foot, Top, local.transform.position, 1.3f)) return "";
                // standing at the top, the climb is the way down
                bool nearTop = local.transform.position.y > Top.y - 0.3f;
                return nearTop ? "E: climb down" : "E: climb";
            }
        }

        public void Interact()
        {
            var local = LocalPlayer.Controller;
            // Whether the climb starts or ends is left to UseLadder.
            if (local != null) local.UseLadder(this);
        }
    }
}
