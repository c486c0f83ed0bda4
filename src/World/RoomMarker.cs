using UnityEngine;

namespace Husk.World
{
    // Names a room: its name, its floor and its size.
    public class RoomMarker : MonoBehaviour
    {
        public string roomName;
        [Tooltip("-1 = cellar, 0 = ground floor, 1 = upstairs, 2 = attic.")]
        public int floor;
        [Tooltip("Width (x) and depth (z) of the room in metres.")]
        public Vector2 size;
    }
}
