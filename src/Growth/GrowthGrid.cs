using System.Collections.Generic;
using UnityEngine;

namespace Husk.Growth
{
    /// <summary>The cells the growth moves through and the links (doorways and
    /// openings) between them.</summary>
    public class GrowthGrid : MonoBehaviour
    {
        public List<GrowthCell> cells = new List<GrowthCell>();
        public List<GrowthLink> links = new List<GrowthLink>();

        [Tooltip("Where the growth begins: a cell in the root cellar.")]
        public int startCell;

        /// <summary>Index of the cell whose square holds this point and whose floor is
        /// nearest to it, within 1.2 m of height, or -1.</summary>
        public int CellAt(Vector3 point, float shrink = 0f)
        {
            var found = -1;
            // Starts as the 1.2 m height limit and then holds the best height so far. A point
            // exactly 1.2 m off never matches, and on a tie the earlier cell wins.
            float bestHeight = 1.2f;
            for (int i = 0; i < cells.Count; i++)
            {
                GrowthCell c = cells[i];
                // shrink pulls each square in by that much on every side, so a point within shrink
                // of an edge matches no cell there; a negative value widens the square.
                if (Mathf.Abs(point.x - c.centre.x) > c.halfX - shrink) continue;
                if (Mathf.Abs(point.z - c.centre.z) > c.halfZ - shrink) continue;
                float height = Mathf.Abs(point.y - c.centre.y);
                if (height < bestHeight) { bestHeight = height; found = i; }
            }
            return found;
        }

        /// <summary>Nearest cell to a point, optionally only in one room. Height counts
        /// three times as much as horizontal distance, so a cell on another floor loses
        /// to one on the same floor; this names a cell even where no square holds the
        /// point.</summary>
        public int NearestCell(Vector3 point, string room = null)
        {
            // Stays -1 when there are no cells, or none in the given room.
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < cells.Count; i++)
            {
                if (room != null && cells[i].room != room) continue;
                Vector3 gap = cells[i].centre - point;
                // Tripled before squaring, so height weighs nine times in the sum: a cell 1 m
                // above counts like one 3 m away on the same floor.
                gap.y *= 3f;
                float dist = gap.sqrMagnitude;
                if (dist < bestDist) { bestDist = dist; best = i; }
            }
            return best;
        }

        void OnDrawGizmosSelected()
        {
            // Cell outlines at floor height, so the grid can be checked against the stairs
            // and walls. The links are drawn red where a door stands on them.
            Gizmos.color = new Color(0.4f, 0.8f, 0.3f, 0.5f);
            foreach (GrowthCell c in cells)
            {
                // Drawn at 1.9 of the full width (2 × half), so neighbouring outlines leave a
                // small gap instead of overlapping.
                Gizmos.DrawWireCube(c.centre + Vector3.up * 0.02f,
                    new Vector3(c.halfX * 1.9f, 0.02f, c.halfZ * 1.9f));
            }
            foreach (GrowthLink l in links)
            {
                Gizmos.color = l.door != null ? Color.red : new Color(1f, 1f, 1f, 0.25f);
                Gizmos.DrawLine(cells[l.a].centre + Vector3.up * 0.05f,
                                cells[l.b].centre + Vector3.up * 0.05f);
            }
        }
    }
}
