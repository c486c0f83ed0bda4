using UnityEngine;

namespace Husk.Audio
{
    // The night's field of crickets falls silent near anything alive and comes back
    // once it has gone.
    public static class CricketHush
    {
        // The field's target volume for the distance to the nearest creature: silent
        // within one distance, full beyond another, smooth in between.
        public static float Target(float nearestCreature, float silentWithin, float fullBeyond)
        {
            // NaN stands for no creature at all, which means full volume.
            if (float.IsNaN(nearestCreature)) return 1f;
            // An empty or inverted range becomes a hard threshold instead of an InverseLerp with
            // equal ends.
            if (fullBeyond <= silentWithin) return nearestCreature <= silentWithin ? 0f : 1f;
            // For example, with silentWithin 5 and fullBeyond 15, a creature 10 m away gives 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(silentWithin, fullBeyond, nearestCreature));
        }

        // One frame of the gain chasing the target, falling and returning at their
        // own speeds.
        public static float Step(float current, float target, float dt, float fallSeconds, float returnSeconds)
        {
            float seconds = target < current ? fallSeconds : returnSeconds;
            // A full 0-to-1 swing takes exactly the chosen seconds. For example, a 0.5 s fall with
            // dt 0.02 moves 0.04 per frame. The 0.01 floor keeps zero or negative times from
            // dividing by zero or reversing.
            return Mathf.MoveTowards(current, target, dt / Mathf.Max(0.01f, seconds));
        }

        // The field's gain from three habitat weights: a square-root of their sum,
        // never louder than one.
        public static float FieldGain(float forestWeight, float prairieWeight, float airstripWeight)
        {
            // Weights summing to 0.25 give a gain of 0.5. A negative sum clamps to silence.
            return Mathf.Sqrt(Mathf.Clamp01(forestWeight + prairieWeight + airstripWeight));
        }
    }
}
