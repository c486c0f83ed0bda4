using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// Marks a window and names the room it looks into.
    /// </summary>
    public class WindowMarker : MonoBehaviour
    {
        /// <summary>
        /// An empty name is kept as it stands; nothing here checks it.
        /// </summary>
        [Tooltip("The room this window looks into.")]
        public string roomName;
    }
}
