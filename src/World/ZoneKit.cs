using System;
using UnityEngine;

namespace Husk.World
{
    // The things the outdoor zones are made of, in one box: each thing has a close-up shape, a far-away
    // shape that uses the same materials, and (for a trunk or a stone) how big a block the player and
    // the NavMesh should route round.
    [CreateAssetMenu(menuName = "HUSK/Zone Kit")]
    public class ZoneKit : ScriptableObject
    {
        [Serializable]
        public class Item
        {
            [Tooltip("The name zones use to ask for it: Conifer, Broadleaf, DeadTree, Grass, RockA, RockB, RockC.")]
            public string id;
            [Tooltip("The close-up shape. Each submesh uses the material with the same number.")]
            public Mesh near;
            [Tooltip("A cheaper shape for far away. Same submeshes. Empty = nothing is drawn far away.")]
            public Mesh far;
            /// <summary>
            /// Submeshes past the end of this array reuse its last material: three submeshes and
            /// two materials give 0, 1, 1.
            /// </summary>
            public Material[] materials;
            [Tooltip("Radius of the solid trunk or stone, in metres (0 = you walk straight through it).")]
            public float solidRadius;
            [Tooltip("Height of the solid part, in metres.")]
            public float solidHeight = 2f;
            [Tooltip("Average height of the plant at scale 1, in metres (for the rough sizes in the zone builders).")]
            public float height = 1f;
        }

        public Item[] items = new Item[0];

        /// <summary>
        /// Walks the list in order, so with duplicate ids the first one wins. Null entries are
        /// skipped. Returns null when nothing matches, and the scatter then plants nothing for that
        /// layer.
        /// </summary>
        public Item Find(string id)
        {
            foreach (Item item in items)
            {
                if (item != null && item.id == id)
                {
                    return item;
                }
            }
            return null;
        }
    }
}
