// Stand-in for UnityEngine.AudioSource: keeps its settings and play state; plays nothing. The play position runs on
// unscaled game time (times pitch) and a clip that is not looped stops when its length has passed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioVelocityUpdateMode { Auto, Fixed, Dynamic }

    public partial class AudioSource : Behaviour
    {
        // Sources that are playing, so AudioListener.pause can hold and release them.
        internal static readonly HashSet<AudioSource> Playing = new HashSet<AudioSource>();

        AudioClip clipValue;
        float volumeValue = 1f, pitchValue = 1f;
        bool playing, paused, heldByListener;
        double anchorClock, anchorTime;       // play position anchorTime (seconds) at clock anchorClock
        double oneShotsEnd = double.NegativeInfinity;
        readonly AnimationCurve[] curves = new AnimationCurve[4];

        internal static double Clock => Time.unscaledTime;

        public AudioClip clip
        {
            get => clipValue;
            set { if (clipValue == value) return; clipValue = value; anchorTime = 0; anchorClock = Clock; }
        }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch
        {
            get => pitchValue;
            set { double t = RawTime(); pitchValue = Mathf.Clamp(value, -3f, 3f); Anchor(t); }
        }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public float spatialBlend { get => spatialBlendValue; set => spatialBlendValue = Mathf.Clamp01(value); }
        float spatialBlendValue;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[(int)type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves[(int)type];

        // The play position in seconds, before wrapping or ending; frozen while paused.
        double RawTime()
        {
            if (!playing || paused || heldByListener) return anchorTime;
            return anchorTime + (Clock - anchorClock) * pitchValue;
        }

        void Anchor(double t) { anchorTime = t; anchorClock = Clock; }

        // Ends the play once the clip has run out (unless looped).
        void Settle()
        {
            if (!playing || clipValue == null) return;
            double t = RawTime(), len = clipValue.length;
            if (!loop && (t >= len || t < 0 && pitchValue < 0)) { playing = false; paused = false; Anchor(0); if (!OneShotsSounding) Playing.Remove(this); }
        }

        bool OneShotsSounding => heldByListener ? oneShotsHeld > 0 : Clock < oneShotsEnd;

        public bool isPlaying
        {
            get
            {
                Settle();
                if (playing && !paused) return clipValue != null;
                return OneShotsSounding;
            }
        }

        public float time
        {
            get
            {
                Settle();
                if (clipValue == null) return 0f;
                double t = RawTime(), len = clipValue.length;
                if (t < 0) return 0f;
                if (loop && len > 0) t %= len;
                return (float)Math.Min(t, len);
            }
            set
            {
                if (clipValue == null) return;
                Anchor(Mathf.Clamp(value, 0f, clipValue.length));
            }
        }

        public int timeSamples
        {
            get => clipValue == null ? 0 : Math.Min((int)(time * (double)clipValue.frequency), Math.Max(0, clipValue.samples - 1));
            set { if (clipValue != null) time = (float)((double)value / clipValue.frequency); }
        }

        public void Play() => PlayDelayed(0f);
        public void Play(ulong delay) => PlayDelayed(clipValue != null ? (float)delay / 44100f : 0f);

        /// <summary>
        /// This stub has no check for a disabled source, so it starts even when this component or
        /// its GameObject is inactive. Unity instead logs a warning and does not play a disabled
        /// source.
        /// </summary>
        public void PlayDelayed(float delay)
        {
            double start = playing || paused ? 0 : (clipValue != null && anchorTime < clipValue.length ? Math.Max(0, anchorTime) : 0);
            playing = true; paused = false;
            heldByListener = AudioListener.pause && !ignoreListenerPause;
            Anchor(start - Math.Max(0f, delay) * pitchValue);
            Playing.Add(this);
        }

        public void PlayScheduled(double dspTime) => PlayDelayed((float)Math.Max(0, dspTime - AudioSettings.dspTime));

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// In this stub volumeScale is ignored, unlike Unity, which scales the one-shot's volume by
        /// it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            double speed = Math.Abs(pitchValue) < 1e-4 ? 1e-4 : Math.Abs(pitchValue);
            oneShotsEnd = Math.Max(oneShotsEnd, Clock + clip.length / speed);
            Playing.Add(this);
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip; source.spatialBlend = 1f; source.volume = volume;
            source.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        public void Stop() { playing = false; paused = false; oneShotsEnd = double.NegativeInfinity; Anchor(0); Playing.Remove(this); }
        public void Stop(bool stopOneShots) { if (stopOneShots) Stop(); else { playing = false; paused = false; Anchor(0); } }

        public void Pause()
        {
            if (!playing || paused) return;
            double t = RawTime(); paused = true; Anchor(t);
        }

        public void UnPause()
        {
            if (!paused) return;
            double t = anchorTime; paused = false; Anchor(t);
        }

        // AudioListener.pause holds or releases this source.
        internal void Hold(bool hold)
        {
            if (ignoreListenerPause || heldByListener == hold) return;
            double t = RawTime();
            if (hold) { heldByListener = true; Anchor(t); oneShotsHeld = Math.Max(0, oneShotsEnd - Clock); }
            else { heldByListener = false; Anchor(t); if (oneShotsHeld > 0) oneShotsEnd = Clock + oneShotsHeld; oneShotsHeld = 0; }
        }
        double oneShotsHeld;

        /// <summary>
        /// In this stub both methods fill the array with zeros, since nothing is mixed, unlike
        /// Unity, which returns the source's current output samples and their spectrum.
        /// </summary>
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }
}
