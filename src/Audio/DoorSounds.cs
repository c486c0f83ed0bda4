using System;
using UnityEngine;
using Husk.World;

namespace Husk.Audio
{
    // The doors make their noise. Listens to Door's events and is the only thing
    // that references the audio, so the world has no compile-time tie to sound.
    public class DoorSounds : MonoBehaviour
    {
        [SerializeField] SoundLibrary library;   // real recordings, if any, win

        AudioClip rattle;
        AudioClip fallbackCreak;

        // The source the last creak played through.
        public static UnityEngine.AudioSource LastSource { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => LastSource = null;

        void Start()
        {
            // Fixed seeds give the same rattle and creak on every run.
            rattle = ProceduralAudio.Rattle("DoorRattle", 401);
            fallbackCreak = ProceduralAudio.Creak("DoorCreak", 402);

            // Only doors that exist at Start are subscribed here.
            foreach (var door in FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                var d = door;
                d.Opened += () => Creak(d, pitch: 1f);
                // Closing creaks are pitched 8% lower than opening ones.
                d.Closed += () => Creak(d, pitch: 0.92f);
                d.TriedWhileLocked += () => Subtitles.Caption("door-locked", OneShotAudio.Play(rattle, Middle(d), 0.7f, UnityEngine.Random.Range(0.95f,1.05f), 10f));
            }
        }

        void Creak(Door door, float pitch)
        {
            // With no library, or when Pick returns nothing, the made creak is used.
            AudioClip clip = library != null ? SoundLibrary.Pick(library.doorCreaks) : null;
            if (clip == null) clip = fallbackCreak;
            // Fitted to the duration this door's own animation runs for.
            AudioSource heard = SwingSound.Fit(OneShotAudio.Play(clip, Middle(door), 0.55f, pitch * UnityEngine.Random.Range(0.93f, 1.07f), 14f), door.SecondsToOpen);
            LastSource = heard;
            Subtitles.Caption("door", heard);
        }

        /// <summary>
        /// 1.1 m above the door's pivot.
        /// </summary>
        static Vector3 Middle(Door door) => door.transform.position + Vector3.up * 1.1f;
    }
}
