using System;
using UnityEngine;

namespace Husk.Player
{
    /// <summary>
    /// Bookkeeping for a character's first-person arms: the hands, each with where its wrist is,
    /// its radius and how high the top of the index finger sits, and the sleeve they come out of,
    /// at that character's length.
    ///
    /// The pieces are found by name under the model. What each hand holds, and how, is not given
    /// by the arm at all: it lives in <see cref="HeldPose"/>.
    /// </summary>
    public class FirstPersonArmsModel : MonoBehaviour
    {
        [Serializable]
        public class Hand
        {
            public string name;
            public Vector3 wrist;
            public float radius;
            public float indexTop;
        }

        public string id;
        public Hand[] hands = new Hand[0];

        [Tooltip("How much of the sleeve is kept behind the wrist, metres.")]
        public float forearm = 0.285f;

        [Tooltip("The sleeve's radius at the cuff, metres.")]
        public float cuffRadius = 0.033f;

        public Hand Get(string name)
        {
            // The first hand with the name wins; later duplicates are never seen.
            foreach (var h in hands) if (h != null && h.name == name) return h;
            return null;
        }

        /// <summary>
        /// A plain name finds only direct children of the model.
        /// </summary>
        public Transform Piece(string name) => transform.Find(name);

        /// <summary>
        /// For id "x" this loads "FirstPersonArms/x" from a Resources folder.
        /// </summary>
        public static string ResourcePath(string id) => "FirstPersonArms/" + id;
    }
}
