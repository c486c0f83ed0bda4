using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// Turns a thing slowly about its local z axis, at a speed that rises and
    /// falls.
    /// </summary>
    public class SlowSpin : MonoBehaviour
    {
        [Tooltip("Average turns per second.")]
        public float turnsPerSecond = 0.12f;

        [Tooltip("How much the speed rises and falls (0 = steady).")]
        [Range(0f, 1f)]
        public float unsteadiness = 0.6f;

        float angle;
        Quaternion start;

        void Awake()
        {
            start = transform.localRotation;
        }

        void Update()
        {
            // Two slow sines out of step: faster, then slower, not a clean orbit
            float speed = 1f +
                unsteadiness * Mathf.Sin(Time.time * 0.21f) * Mathf.Sin(Time.time * 0.073f + 1.3f);
            // The product of the two sines stays within -1 to 1, so speed runs from 1 -
            // unsteadiness to 1 + unsteadiness. At 0.6 that is 0.4 to 1.6 times the average, and
            // it never runs backward.
            angle += turnsPerSecond * 360f * speed * Time.deltaTime;

            // The turn is applied on top of the starting rotation, so any tilt he was placed with
            // is kept.
            transform.localRotation = start * Quaternion.Euler(0f, 0f, angle);
        }
    }
}
