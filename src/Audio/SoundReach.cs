using UnityEngine;

namespace Husk.Audio
{
    // How far a sound carries and how muffled it is, as pure rules, so they can be checked (SoundReachTests.cs; 0.10.9,
    // 2026-11-24: footsteps that sounded the same at any distance).
    //
    // A sound is at full level out to its near distance, falls off past it, fades to nothing towards the far end of its
    // range, and each wall between it and the listener makes it quieter and more muffled.
    public static class SoundReach
    {
        // Clear air: the cutoff for a sound with no wall in the way.
        public const float Clear = 22_000f;

        // A sound's level at a distance from its source with walls between them: full out to the near distance, then
        // falling with the distance, fading out over the last third of the range and silent at the far end and beyond.
        // Each wall multiplies the level by wallVolume.
        public static float Gain(float distance, int walls, float fullVolumeDistance, float hearingDistance, float wallVolume)
        {
            if (distance >= hearingDistance) return 0f;
            // Past the near distance the level falls as near / distance. With near 2, a sound at 8
            // m plays at 0.25.
            float level = distance <= fullVolumeDistance ? 1f : fullVolumeDistance / distance;
            float fadeStart = Mathf.Lerp(fullVolumeDistance, hearingDistance, .67f);
            // With near 2 and hearing 20, the fade starts at 2 + 18 * 0.67 = 14.06 m. At 17 m the
            // level is 2 / 17 times about 0.51, so roughly 0.06.
            if (distance > fadeStart) level *= 1f - Mathf.SmoothStep(0f, 1f, (distance - fadeStart) / (hearingDistance - fadeStart));
            if (walls > 0) level *= Mathf.Pow(Mathf.Clamp01(wallVolume), walls);
            return level;
        }

        // The cutoff a sound is played at behind walls: clear air with none, narrowing with each (0.22).
        public static float Cutoff(int walls, float wallCutoff)
        {
            if (walls <= 0) return Clear;
            // With a wallCutoff of 5000, one wall gives 5000, two give 3000 and three give 1800.
            // The cutoff never drops below 200.
            return Mathf.Max(200f, wallCutoff * Mathf.Pow(.6f, walls - 1));
        }

        /// <summary>
        /// The buffer is shared by every call, and only the first 24 hits along the line are seen.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[24];

        // How many walls lie between two points: the solid colliders a straight line between them runs through. Colliders
        // under either of the two ignored transforms are not walls, and neither is anything smaller than smallestBlocker.
        public static int CountWalls(Vector3 from, Vector3 to, Transform ignoreA, Transform ignoreB, float smallestBlocker)
        {
            var segment = to - from;
            float distance = segment.magnitude;
            if (distance < .01f) return 0;
            // All layers are tested and triggers are skipped. A raycast does not report a collider
            // it starts inside, so a wall around the starting point is not counted.
            int found = Physics.RaycastNonAlloc(from, segment / distance, hits, distance, ~0,
                QueryTriggerInteraction.Ignore);
            int walls = 0;
            for (int i = 0; i < found; i++)
            {
                Collider hit = hits[i].collider;
                if (hit == null) continue;
                Transform at = hit.transform;
                if (ignoreA != null && at.IsChildOf(ignoreA)) continue;
                if (ignoreB != null && at.IsChildOf(ignoreB)) continue;
                Vector3 size = hit.bounds.size;
                // The test uses the largest side of the collider's world bounds. With
                // smallestBlocker at 1, a thing 0.4 m across at most is not a wall.
                if (Mathf.Max(size.x, Mathf.Max(size.y, size.z)) < smallestBlocker) continue;
                walls++;
            }
            return walls;
        }
    }
}
