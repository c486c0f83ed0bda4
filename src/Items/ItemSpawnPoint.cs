using UnityEngine;

namespace Husk.Items
{
    /// <summary>A place that *can* hold an item. Which items are here, and whether any are, is decided at run time in GameManager.</summary>
    public class ItemSpawnPoint : MonoBehaviour
    {
        [Tooltip("The room this spot is in. Two pages never spawn in the same room.")]
        public string roomName;

        /// <summary>
        /// Called only in the editor, so the spots show in the Scene view while placing them;
        /// nothing is drawn in a build.
        /// </summary>
        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.9f, 0.3f, 0.9f);
            Gizmos.DrawWireCube(transform.position, new Vector3(0.21f, 0.02f, 0.3f));
        }
    }
}
