using UnityEngine;

namespace Husk.Audio
{
    // The one flame's two slow motions.
    //
    // Sums of slow sine partials rather than a noise, so the change is gradual.
    public static class FlameWander
    {
        public const float PitchDepth = 0.025f;   // +/- 2.5% (~41 cents)
        public const float VolumeDepth = 0.125f;  // +/- 1 dB

        /// <summary>
        /// The partial amplitudes sum to PitchDepth, so this stays within 0.975..1.025.
        /// </summary>
        public static float Pitch(float seconds)
            => 1f + 0.012f * Mathf.Sin(2f * Mathf.PI * seconds / 7.3f + 0.7f)
                  + 0.008f * Mathf.Sin(2f * Mathf.PI * seconds / 11.9f + 2.1f)
                  + 0.005f * Mathf.Sin(2f * Mathf.PI * seconds / 4.1f + 4f);

        /// <summary>
        /// The amplitudes sum to 0.125, which is VolumeDepth, so this stays within 0.875..1.125.
        /// </summary>
        public static float Volume(float seconds)
            => 1f + 0.06f * Mathf.Sin(2f * Mathf.PI * seconds / 6.1f + 1.3f)
                  + 0.04f * Mathf.Sin(2f * Mathf.PI * seconds / 9.7f + 0.2f)
                  + 0.025f * Mathf.Sin(2f * Mathf.PI * seconds / 3.3f + 5f);
    }
}
