using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// A lamp fixture that registers itself with NightLamps while enabled,
    /// in the editor too.
    /// </summary>
    [ExecuteAlways]
    public class YardLight : MonoBehaviour
    {
        /// <summary>
        /// Each enable adds and each disable removes, so the calls stay paired.
        /// </summary>
        void OnEnable() => NightLamps.Add(this);
        void OnDisable() => NightLamps.Remove(this);
    }
}
