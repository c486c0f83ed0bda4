/*
 * Plays the records from a RadioRecords asset as menu music that survives scene loads. Start
 * builds a flat, filtered player and an unfiltered crackle loop on a child, detaches to the root
 * and starts PlayRecords; Update sets both volumes from one shared fade each frame. PlayRecords
 * walks shuffled passes of the list, lets RecordNeedle decide when each record is over, then waits
 * the gap. Once the active scene changes to one other than its home scene, the fade runs to zero
 * and the object destroys itself, clearing the static Playing.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk.Items;

namespace Husk.Audio
{
    /// <summary>
    /// An old record player for the menu, kept alive across scene loads so
    /// the records do not stop abruptly: it plays the radio's record list
    /// in a shuffled order, with the needle's crackle under them, muffled
    /// as through an old horn, and fades out once the active scene is no
    /// longer the one it started in.
    /// </summary>
    public class MenuRecords : MonoBehaviour
    {
        [SerializeField] [Tooltip("The records to play (the radio's list).")]
        RadioRecords records;

        [SerializeField, Range(0f, 1f), Tooltip("How loud the records play (before the game's own Volume).")]
        float volume = 0.3f;
        [SerializeField, Tooltip("Hz: everything above this is muffled away, as through a wall and an old horn.")]
        float lowPassHz = 3000f;
        [SerializeField, Tooltip("Hz: everything below this is taken out (an old horn has no bass).")]
        float highPassHz = 300f;
        [SerializeField, Range(0f, 1f), Tooltip("How loud the needle crackle is, next to the music.")]
        float crackleVolume = 0.06f;
        [SerializeField, Tooltip("Seconds of crackle alone between two records.")]
        float gapSeconds = 3f;
        [SerializeField, Tooltip("Seconds to fade in at the start and out when leaving the menu.")]
        float fadeInSeconds = 2.5f;
        [SerializeField, Tooltip("Seconds to fade in at the start and out when leaving the menu.")]
        float fadeOutSeconds = 1.5f;

        public static MenuRecords Playing { get; private set; }
        public string NowPlaying { get; private set; } = "";
        public AudioSource Player => player;
        public bool Leaving => leaving;

        AudioSource player, crackle;
        float fade;
        bool leaving;
        Scene home;

        void Start()
        {
            // With no records to play, or on a dedicated server, the component disables itself, so
            // Update and the coroutine never run and Playing stays unset.
            if (Net.CoopLaunch.IsDedicatedServer || records == null || records.records == null || records.records.Length == 0) { enabled = false; return; }
            Playing = this;
            home = gameObject.scene;
            player = gameObject.AddComponent<AudioSource>();
            player.playOnAwake = false;
            player.loop = false;
            player.spatialBlend = 0f;
            player.volume = 0f;
            SoundMix.Tag(player, SoundKind.Music);
            // The filters sit on the same object as the player, so they shape the records; the
            // crackle source lives on a child object and is not muffled by them.
            var low = gameObject.AddComponent<AudioLowPassFilter>();
            low.cutoffFrequency = lowPassHz;
            low.lowpassResonanceQ = 1.6f;
            var high = gameObject.AddComponent<AudioHighPassFilter>();
            high.cutoffFrequency = highPassHz;
            var noise = new GameObject("Needle Crackle");
            noise.transform.SetParent(transform, false);
            crackle = noise.AddComponent<AudioSource>();
            crackle.clip = ProceduralAudio.RecordCrackleLoop("Record Crackle", 1973);
            crackle.loop = true;
            crackle.spatialBlend = 0f;
            crackle.volume = 0f;
            SoundMix.Tag(crackle, SoundKind.Music);
            // Started before it leaves the anchor.
            crackle.Play();
            // Unity keeps only root objects across loads with DontDestroyOnLoad, so it detaches
            // from its parent first.
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
            SceneManager.activeSceneChanged += SceneChanged;
            // Seeded from the tick count so each launch gets a different order.
            StartCoroutine(PlayRecords(new System.Random(Environment.TickCount)));
        }

        void OnDestroy()
        {
            SceneManager.activeSceneChanged -= SceneChanged;
            if (Playing == this) Playing = null;
        }

        // Leaving the menu for a run (or anywhere else): fade, then let go.
        void SceneChanged(Scene from, Scene to)
        {
            // Once set, leaving is never cleared, even if the home scene becomes active again, so
            // the fade-out always runs to its end.
            if (to != home) leaving = true;
        }

        void Update()
        {
            var step = Time.unscaledDeltaTime;
            // The fade moves by the frame's real time divided by the duration: with fadeInSeconds
            // 2.5 it gains 0.4 per second and is full after 2.5 seconds; the 0.01 floor keeps a
            // zero duration from dividing by zero.
            fade = leaving
                ? Mathf.MoveTowards(fade, 0f, step / Mathf.Max(0.01f, fadeOutSeconds))
                : Mathf.MoveTowards(fade, 1f, step / Mathf.Max(0.01f, fadeInSeconds));
            player.volume = volume * fade;
            // Dividing by 0.3 makes crackleVolume the crackle level at the default volume of 0.3
            // and scales it with volume: with the defaults, 0.3 × 0.06 / 0.3 = 0.06.
            crackle.volume = volume * crackleVolume / 0.3f * fade;
            // Destroying runs OnDestroy, which unsubscribes from scene changes and clears Playing.
            if (leaving && fade <= 0f) Destroy(gameObject);
        }

        IEnumerator PlayRecords(System.Random random)
        {
            var count = records.records.Length;
            // The index last played carries across passes so the next pass does not open with it.
            var last = -1;
            while (true)
            {
                var order = Shuffle(count, random, last);
                foreach (var index in order)
                {
                    last = index;
                    var record = records.records[index];
                    // A missing record is skipped but still becomes last.
                    if (record == null || record.clip == null) continue;
                    player.clip = record.clip;
                    player.Play();
                    NowPlaying = record.title;
                    var needle = new RecordNeedle(record.clip.samples, record.clip.frequency);
                    // Time while the window is out of focus is fed as zero, so a pause there does
                    // not count toward the needle's give-up.
                    while (!needle.Ended(player.isPlaying, player.timeSamples,
                               Application.isFocused ? Time.unscaledDeltaTime : 0f))
                        yield return null;
                    player.Stop();
                    NowPlaying = "";
                    yield return new WaitForSecondsRealtime(gapSeconds);
                }
                // If every record is missing, a pass never yields; this yield keeps the endless
                // loop from locking up the frame.
                yield return null;
            }
        }

        /// <summary>Every index once, in a random order, never `notFirst` first
        /// (when there is more than one) — pure, for EditMode tests.</summary>
        public static int[] Shuffle(int count, System.Random random, int notFirst)
        {
            var order = new int[count];
            for (var i = 0; i < count; i++) order[i] = i;
            // Fisher–Yates: each slot from the end swaps with a random slot at or before it.
            for (var i = count - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            // Example: count 3, order [2,0,1], notFirst 2 swaps slot 0 with slot 1 or 2, so 2 no
            // longer leads; with one record there is nothing to swap.
            if (count > 1 && order[0] == notFirst)
            {
                var swap = 1 + random.Next(count - 1);
                (order[0], order[swap]) = (order[swap], order[0]);
            }
            return order;
        }

        /// <summary>Knows a record has ended: playing since it started and
        /// having run close to its end, or — the safety — no playback for
        /// long enough while the window has focus. Pure.</summary>
        public class RecordNeedle
        {
            public const float GiveUpSeconds = 10f;
            readonly int samples;
            int furthest;
            float stoppedFor;
            bool started;

            public RecordNeedle(int samples, int frequency)
            {
                // At least one sample, so the end threshold is never zero.
                this.samples = Mathf.Max(1, samples);
            }

            public bool Ended(bool playing, int position, float seconds)
            {
                if (playing)
                {
                    started = true;
                    stoppedFor = 0f;
                    if (position > furthest) furthest = position;
                    return false;
                }
                // A stop after reaching 98% of the samples counts as the end: with 441000 samples,
                // furthest must be at least 432180.
                if (started && furthest >= samples * 0.98f) return true;
                // Otherwise stopped time accumulates until any playing frame resets it; ten
                // seconds stopped without reaching the end also ends the record.
                stoppedFor += seconds;
                return stoppedFor >= GiveUpSeconds;
            }
        }
    }
}
