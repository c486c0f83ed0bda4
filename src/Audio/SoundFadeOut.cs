using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// Holds a playing sound for a while, then fades it out along a quarter sine, stops it and destroys the
    /// object it lives on.
    /// </summary>
    public class SoundFadeOut : MonoBehaviour
    {
        AudioSource source;
        float hold, fade, startVolume, age;

        public float Age => age;
        public float EndsAfter => hold + fade;

        /// <summary>Waits <paramref name="holdSeconds"/> before the fade starts, fades over
        /// <paramref name="fadeSeconds"/>, then stops the source and destroys this object.</summary>
        public void Begin(AudioSource on, float holdSeconds, float fadeSeconds)
        {
            source = on;
            hold = Mathf.Max(0f, holdSeconds);
            // At least 10 ms, so the division by fade in Update never divides by zero.
            fade = Mathf.Max(0.01f, fadeSeconds);
            // Taken once here. During the fade the volume is overwritten from this value each
            // frame.
            startVolume = on != null ? on.volume : 0f;        // the volume the fade starts from
            age = 0f;
        }

        void Update()
        {
            // Only this component goes. The full fade ends by destroying the whole object.
            if (source == null) { Destroy(this); return; }   // the source left early — nothing to fade
            age += Time.deltaTime;
            // While holding, the volume is left untouched.
            if (age < hold) return;
            float left = 1f - (age - hold) / fade;
            if (left <= 0f) { source.Stop(); Destroy(gameObject); return; }
            // At halfway, left = 0.5 gives sin(π/4), about 0.71 of the starting volume.
            source.volume = startVolume * Mathf.Sin(left * Mathf.PI * 0.5f);
        }
    }
}
