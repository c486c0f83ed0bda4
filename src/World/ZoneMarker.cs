using UnityEngine;

namespace Husk.World
{
    // Where something that the zones or the aeroplane need is meant to be: a plane part, a seat,
    // or a point on the Cessna.
    public class ZoneMarker : MonoBehaviour
    {
        public enum Kind
        {
            PlanePart,
            Seat,
            Cessna
        }

        public Kind kind;
        [Tooltip("Battery, Windshield and so on for a part; the zone's name for a seat; Fit or Board for the Cessna.")]
        public string id = "";
        [Tooltip("The zone it is in: Farmstead, Airstrip, Forest, Creek, Prairie.")]
        public string zone = "";
        [Tooltip("Which of the possible spots this is for its part or seat: 0, 1, 2 and 3.")]
        public int spot;

        void OnDrawGizmos()
        {
            // Seats are blue, Cessna points green, and plane parts (everything else) orange.
            Gizmos.color = kind == Kind.Seat ? new Color(0.3f, 0.7f, 1f) : kind == Kind.Cessna ? new Color(0.4f, 1f, 0.4f) : new Color(1f, 0.7f, 0.1f);
            Gizmos.DrawSphere(transform.position + Vector3.up * 0.3f, 0.3f);
            // A one-metre line from the sphere's centre shows which way the marker faces.
            Gizmos.DrawLine(transform.position + Vector3.up * 0.3f, transform.position + Vector3.up * 0.3f + transform.forward);
        }
    }
}
