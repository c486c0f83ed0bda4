using System.Collections.Generic;
using Husk.Core;
using UnityEngine;

namespace Husk.Net.Voice
{
    /// <summary>
    /// Drives the microphone while the lobby's test is running and voice capture is not.
    /// VoiceCapture only reads the microphone while it is capturing, so this reads it
    /// outside a game.
    ///
    /// It hands every frame to VoiceMicrophone's own ReadFrames, so the numbers the test
    /// reports are the ones the bar is computed from and a fix to either shows in both.
    /// </summary>
    public class MicTestKeeper : MonoBehaviour
    {
        static MicTestKeeper instance;

        /// <summary>
        /// While voice capture is reading, this leaves the microphone entirely to it.
        /// </summary>
        bool VoiceIsReading => VoiceCapture.Reading > 0;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { instance = null; }

        /// <summary>Called each frame the test is on screen. Once it has not been called for a
        /// second, the microphone is stopped.</summary>
        public static void Touch()
        {
            if (instance == null)
            {
                var go = new GameObject("Microphone Test");
                // Kept across scene loads, and made only once while the instance field holds it.
                Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<MicTestKeeper>();
            }
            instance.touchedAt = Time.unscaledTime;
        }

        float touchedAt;
        readonly List<float[]> frames = new List<float[]>();

        void Update()
        {
            // Neither reads nor stops the microphone while voice capture is reading it.
            if (VoiceIsReading) return;

            var microphone = VoiceMicrophone.Shared;
            // Unscaled, so the timeout does not depend on the time scale.
            if (Time.unscaledTime - touchedAt > 1.0f)
            {
                // Stopped only when it is running, so an idle keeper does nothing each frame.
                if (microphone.Running) microphone.Stop();
                return;
            }
            // Frames are not kept here. Clearing first stops the list growing from one frame to
            // the next.
            frames.Clear();
            microphone.ReadFrames(frames);
        }
    }
}
