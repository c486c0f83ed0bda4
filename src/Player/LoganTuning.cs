/*
 * Holds Logan's tunable numbers as one serialisable block inside a ScriptableObject asset. Load
 * finds the asset named LoganTuning in Resources on the first call and caches it. When no such
 * asset exists, it caches a fresh instance that carries the field defaults. Callers read Current,
 * which returns that cached instance's numbers, so edits to the loaded asset reach every reader.
 */
using System;
using UnityEngine;

namespace Husk.Player
{
    /// <summary>
    /// Logan's sanity rules, in one place, so they can be tuned without a code change.
    ///
    /// Defaults:
    ///   solitude: while every other player is further than 50 m he gets 0.4 a second back;
    ///   three minutes alone and he loses 0.35 a second instead;
    ///   staring at a picture drains 0.5 a second at first and ramps to 3 a second
    ///   over 10 seconds of steady looking.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Logan Tuning", fileName = "LoganTuning")]
    public class LoganTuning : ScriptableObject
    {
        /// <summary>
        /// A plain class, so code such as LoganMadness.Tick can take the numbers without needing a
        /// Unity object.
        /// </summary>
        [Serializable]
        public class Numbers
        {
            [Header("Solitude (owner, 2026-11-25)")]
            [Tooltip("Logan counts as alone while every other player is further than this (metres).")]
            [Min(1)] public float aloneMetres = 50;
            [Tooltip("Sanity a second he gets back while alone.")]
            [Min(0)] public float solitudePerSecond = 0.4f;

            [Header("Prolonged isolation")]
            [Tooltip("Seconds alone before solitude stops helping and starts to hurt (3 minutes, Claude's suggestion).")]
            [Min(1)] public float isolationSeconds = 180;
            [Tooltip("Sanity a second he loses while isolated.")]
            [Min(0)] public float isolationDrainPerSecond = 0.35f;
            [Tooltip("Coming within this many metres of another player ends the isolation and starts the clock again.")]
            [Min(0.5f)] public float rejoinMetres = 10;

            [Header("Fine art")]
            [Tooltip("He has to be no further than this from a painting (metres).")]
            [Min(0.5f)] public float paintingMetres = 3.5f;
            [Tooltip("How far beside the picture his line of sight may pass and still count (metres).")]
            [Min(0)] public float paintingMargin = 0.12f;
            [Tooltip("Sanity a second when he starts looking.")]
            [Min(0)] public float paintingStartPerSecond = 0.5f;
            [Tooltip("Sanity a second once he has looked for paintingRampSeconds.")]
            [Min(0)] public float paintingMaxPerSecond = 3;
            [Tooltip("Seconds of steady looking to reach the top rate.")]
            [Min(0)] public float paintingRampSeconds = 10;
            [Tooltip("A glance away shorter than this (seconds) does not break his gaze.")]
            [Min(0)] public float lookGraceSeconds = 0.4f;

            [Header("The sight at full sanity (owner answers 184 to 186)")]
            [Tooltip("How far he sees glowing things through walls (metres).")]
            [Min(1)] public float sightMetres = 150;
            [Tooltip("How long the sight lasts each time his bar reaches full (seconds).")]
            [Min(1)] public float sightSeconds = 120;

            [Header("Empty sanity: silence and madness (owner answers 187 to 189)")]
            [Tooltip("Seconds at 0 % before he goes insane.")]
            [Min(1)] public float insaneAfterSeconds = 30;
            [Tooltip("Seconds between the pulses of his madness.")]
            [Min(1)] public float pulseEverySeconds = 15;
            /// <summary>
            /// Tick warns once the remaining time falls to this. With 15 and 1, the warning comes
            /// 14 s into each interval. At 0, the warning takes the tick that would have pulsed,
            /// and the pulse follows on the next tick. The twitch lasts at least 0.6 s.
            /// </summary>
            [Tooltip("The warning everyone sees and hears comes this many seconds before each pulse.")]
            [Min(0)] public float warningSeconds = 1;
            [Tooltip("Teammates within this many metres are hurt by a pulse.")]
            [Min(0.5f)] public float pulseMetres = 4;
            [Tooltip("Health a pulse takes from each of them.")]
            [Min(0)] public float pulseDamage = 5;
            /// <summary>
            /// PulseDamage takes the smaller of pulseDamage and health above this share. With a
            /// maximum of 100 and health at 28, it takes 3; at 25 or below it takes nothing.
            /// </summary>
            [Tooltip("A pulse never takes a teammate below this share of full health (it never downs anyone).")]
            [Range(0, 1)] public float pulseFloor = 0.25f;
            [Tooltip("His sanity after a friend's drink or cigarette ends the madness (share of full).")]
            [Range(0, 1)] public float curedSanity = 0.25f;
        }

        static LoganTuning loaded;

        /// <summary>
        /// Clears the cache at subsystem registration, so a new play session never keeps an
        /// instance from the previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { loaded = null; }

        public static LoganTuning Load()
        {
            if (loaded == null) loaded = Resources.Load<LoganTuning>("LoganTuning");
            // This fallback is never saved, but it is cached, so every later call returns the same
            // defaults and Current is never null.
            if (loaded == null) loaded = CreateInstance<LoganTuning>();
            return loaded;
        }

        /// <summary>The live numbers: never null, falls back to the defaults when no asset is found.</summary>
        public static Numbers Current => Load().numbers;

        public Numbers numbers = new Numbers();
    }
}
