using System.Collections.Generic;
using UnityEngine;
using Husk.Core;
using Husk.UI;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using Husk.World;

namespace Husk.Items
{
    /// <summary>A place in the house where an item can be hidden, in the open or inside a container.</summary>
    public class HidingPlace : MonoBehaviour
    {
        [Tooltip("The room this place is in. Two items never go in the same room.")]
        public string roomName;

        [Tooltip("The part of the house: Middle, West or East (the wings of 0.23.0). The items are spread across them.")]
        public string wing = "Middle";

        [Tooltip("The floor: -1 the cellar, 0 the ground floor, 1 upstairs, 2 the attic.")]
        public int floor;

        public PlaceKind kind;

        [Tooltip("The drawer, wardrobe, cupboard or chest this place is inside, or none for a place in the open.")]
        public ShutPlace container;

        [Tooltip("The height of the floor of this place's room (for the corn: which cell a player stands in to reach it).")]
        public float floorY;

        [Tooltip("Which way a long thing (the bolt cutters) should lie so it fits: degrees about the vertical. Only used inside a container.")]
        public float yaw;

        [Tooltip("Inside a container: the biggest box (in the thing's own axes, as it lies) that fits. A thing's generous aiming box is cut down to it, so it never pokes out through a shut front. Zero: no limit.")]
        public Vector3 fit;

        [Tooltip("Only things no taller than this go here (the floor under an iron bed). Zero: anything.")]
        public float maxHeight;

        /// <summary>True inside a drawer, wardrobe, cupboard or chest.</summary>
        public bool Shut => container != null;

        static readonly List<HidingPlace> all = new List<HidingPlace>();
        static readonly Dictionary<GameObject, HidingPlace> holder = new Dictionary<GameObject, HidingPlace>();
        static bool sorted;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { all.Clear(); sorted = false; holder.Clear(); }

        void OnEnable() { all.Add(this); sorted = false; }
        /// <summary>
        /// Removing keeps the rest in order, so the sorted flag stays as it is.
        /// </summary>
        void OnDisable() { all.Remove(this); }
        public static IReadOnlyList<HidingPlace> All
        {
            get
            {
                // Destroyed places are dropped before anyone reads the list.
                all.RemoveAll(p => p == null);
                // In ordinal order by name, so the order doesn't depend on when components were enabled; sorted again only after a place has joined.
                if (!sorted) { all.Sort((a, b) => string.CompareOrdinal(a.name, b.name)); sorted = true; }
                return all;
            }
        }

        /// <summary>The nearest place within reach of a point, or none.</summary>
        public static HidingPlace Nearest(Vector3 at, float reach = 0.6f)
        {
            HidingPlace found = null;
            // Only places strictly closer than reach count. On a tie, the earlier place in name
            // order wins.
            float best = reach;
            foreach (var place in All)
            {
                float d = Vector3.Distance(place.transform.position, at);
                if (d < best) { best = d; found = place; }
            }
            return found;
        }

        /// <summary>The place an item is resting in, if it is in one.</summary>
        public static HidingPlace Of(GameObject thing)
            => thing != null && holder.TryGetValue(thing, out var p) && p != null ? p : null;

        /// <summary>Stand an item in this place, turned about the vertical; inside a container it is parented to the container's inside.</summary>
        public void Put(GameObject thing, float turn, bool keepHeight = false)
        {
            if (thing == null) return;
            // Pruning only runs once the map has passed 256 entries.
            if (holder.Count > 256) Prune();
            // A thing put twice maps to the latest place.
            var was = Of(thing);
            holder[thing] = this;

            Vector3 at = transform.position;
            if (keepHeight)
            {
                // Only the position across counts; the item keeps its own height.
                at.y = thing.transform.position.y;
            }
            // Inside a container, turn only varies the lie within yaw -15 to +15. With yaw 90 and
            // turn 47, Repeat gives 17, so it faces 92.
            float faces = container == null ? turn : yaw + Mathf.Repeat(turn, 30f) - 15f;
            // An open container is posed shut for the placing and then opened again.
            float open = container != null ? container.Openness : 0f;
            if (open > 0f) container.PoseAt(0f);
            thing.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, faces, 0f));
            // The world pose is kept, so the local place under Inside is set with the container
            // shut.
            if (container != null) thing.transform.SetParent(container.Inside, true);
            else if (was != null && was.container != null && thing.transform.parent == was.container.Inside) thing.transform.SetParent(null, true);
            if (open > 0f) container.PoseAt(open);

            // A zero fit leaves the colliders as they are.
            if (fit == Vector3.zero) return;
            // The generous aiming box is cut down to what fits, and its centre follows, so the box still sits on the floor.
            foreach (var col in thing.GetComponents<BoxCollider>())
            {
                Vector3 size = Vector3.Min(col.size, fit);
                col.size = size;
                // With a fit height of 0.1 and a centre at 0.2, the centre drops to 0.055. Across
                // and forward the centre always goes back to zero.
                col.center = new Vector3(0f, Mathf.Min(col.center.y, size.y * 0.5f + 0.005f), 0f);
            }
        }

        /// <summary>Forget the things that have been destroyed; a long run must not grow the map.</summary>
        static void Prune()
        {
            var gone = new List<GameObject>();
            foreach (var pair in holder)
                if (pair.Key == null || pair.Value == null) gone.Add(pair.Key);
            foreach (var thing in gone) holder.Remove(thing);
        }

        void OnDrawGizmos()
        {
            Gizmos.color = Shut ? new Color(0.9f, 0.5f, 0.2f, 0.9f) : new Color(1f, 0.9f, 0.3f, 0.9f);
            Gizmos.DrawWireCube(transform.position + Vector3.up * 0.05f, new Vector3(0.2f, 0.1f, 0.2f));
        }
    }
}
