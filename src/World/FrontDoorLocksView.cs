using UnityEngine;
using Husk.Core;

namespace Husk.World
{
    /// <summary>
    /// Once the front door has been opened, the boards on it are hidden and the
    /// chain comes off its hinge and falls to the floor.
    /// </summary>
    public class FrontDoorLocksView : MonoBehaviour
    {
        [SerializeField] GameObject boards;    // "FrontDoor Boards"
        [SerializeField] GameObject chain;     // "FrontDoor Chain"

        bool dropping;
        float fall;                             // seconds falling
        float startHeight;      // where it hung
        float floorHeight;

        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || !gm.FrontDoorOpened) return;
            if (boards != null && boards.activeSelf) boards.SetActive(false);
            if (chain == null) return;
            if (!dropping)
            {
                dropping = true;
                // The chain keeps its world position as it leaves the hinge.
                chain.transform.SetParent(null, true);   // fall free of the hinge
                startHeight = chain.transform.position.y;
                // The floor is taken as 0.95 m below where the chain hung.
                floorHeight = startHeight - 0.95f;       // to the floor
                // Opened in the first seconds of the level: the chain is
                // already on the floor.
                if (Time.timeSinceLevelLoad < 3f) fall = 99f;
            }
            // Unscaled time keeps the chain falling while the game's timeScale is 0.
            fall += Time.unscaledDeltaTime;
            // The fall is h = start − ½·9.8·t². The 0.95 m drop takes about 0.44 s.
            var h = Mathf.Max(floorHeight, startHeight - 4.9f * fall * fall);
            var p = chain.transform.position;
            chain.transform.position = new Vector3(p.x, h, p.z);
        }
    }
}
