using UnityEngine;

namespace Husk.Audio
{
    /// <summary>
    /// Rescales a source's volume by the options slider of its kind — run after the other components in the
    /// frame, so the slider has the last word on the volume, whatever the sound's own code wrote.
    /// </summary>
    /// <remarks>
    /// Remembers what it last wrote, so a change made by other code since can be told apart from its own.
    /// Reset by <see cref="Attach"/>.
    /// </remarks>
    [DefaultExecutionOrder(10000)]
    public class SoundKindTag : MonoBehaviour
    {
        [SerializeField] private SoundKind kind;
        AudioSource source;
        /// <summary>
        /// -1 marks "nothing written yet". AudioSource volumes are never negative, so it can't be
        /// mistaken for a real write.
        /// </summary>
        float baseVolume, written = -1f;

        /// <summary>The slider whose value this source's volume follows.</summary>
        public SoundKind Kind { get => kind; set => kind = value; }
        public AudioSource Source => source;

        /// <summary>The volume before the slider is applied — the source's own volume while nothing has
        /// been written yet.</summary>
        public float BaseVolume => written < 0f && source != null ? source.volume : baseVolume;

        public void Attach(AudioSource on)
        {
            source = on;
            baseVolume = on != null ? on.volume : 0f;
            written = -1f;                                   // a new owner, a new starting volume to be kept
        }

        void Awake()
        {
            // Skipped when Attach has already set a source.
            if (source == null)                                // a plain tagged source, not one OneShotAudio made
                Attach(GetComponent<AudioSource>());
        }

        /// <summary>Rescales the source's own volume onto the slider, so whatever the sound's own code keeps
        /// writing under it, the slider is heard.</summary>
        public void ApplyNow()
        {
            if (source == null) return;
            float current = source.volume;
            // On the first apply the source's current volume becomes the base.
            if (written < 0f) { baseVolume = current; written = current; }
            // The last written value lets Rescale tell a change by other code from its own. The
            // base may be updated through the ref.
            source.volume = SoundMix.Rescale(current, written, ref baseVolume, SoundMix.Volume(kind));
            // Read back from the source, so the next frame compares against what the source
            // actually holds.
            written = source.volume;
        }

        // DefaultExecutionOrder(10000) runs this after the LateUpdate of scripts with a lower order number.
        void LateUpdate() => ApplyNow();
    }
}
