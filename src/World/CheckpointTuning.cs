/*
 * Holds the checkpoint thresholds, intervals and volumes as one asset. CheckpointVoices loads it
 * on each rescan and hands the same instance to every post's warnings. Distances are measured
 * flat, from the nearest player to the road point under the barricade wall.
 */
using UnityEngine;

namespace Husk.World
{
    /// <summary>
    /// Everything that decides what the soldiers at a checkpoint say and how loud they say it, as an
    /// asset. Kept out of the code so it can be tuned without touching a script: every number here
    /// is about distance, time or volume.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Checkpoint Tuning", fileName = "CheckpointTuning")]
    public class CheckpointTuning : ScriptableObject
    {
        /// <summary>
        /// Path under a Resources folder. If no asset is found there, a fresh instance is made, so
        /// the defaults written below are what play.
        /// </summary>
        public const string ResourcePath = "CheckpointTuning";

        /// <summary>
        /// Besides starting the shouts, shoutWithin plus 15 metres is how far a shout carries, so
        /// 65 metres by default.
        /// </summary>
        [Header("How close you come before they shout (metres from the barricade)")]
        [Tooltip("The first shouts: \"Stop right there!\", \"This road is closed. Go back.\" Calm, and still far off.")]
        [Min(2f)] public float shoutWithin = 50f;
        [Tooltip("Closer than this: \"Turn back!\", \"Back up. Now.\", \"Get back inside.\"")]
        [Min(2f)] public float closerWithin = 30f;
        [Tooltip("Closer than this: \"I said turn back!\", \"Go home!\" Angry.")]
        [Min(2f)] public float angryWithin = 16f;
        /// <summary>
        /// Also passed to the soldiers' look-out. The shot is only prepared within a metre less
        /// than this: 8 metres at the default.
        /// </summary>
        [Tooltip("Closer than this: \"Last warning. Turn back.\" And, if you stay, the warning shot.")]
        [Min(1f)] public float lastWarningWithin = 9f;
        [Tooltip("Walk further away than this and they forget you: the next time you come back counts as another visit.")]
        [Min(2f)] public float forgetBeyond = 70f;

        [Header("How often")]
        [Tooltip("Seconds between shouts while you stay in range (shortest, longest).")]
        public Vector2 secondsBetweenShouts = new Vector2(5f, 8f);
        [Tooltip("Seconds from coming into range to the first shout.")]
        [Min(0f)] public float firstShoutDelay = 0.8f;

        [Header("When you keep coming back")]
        [Tooltip("Every visit after the first makes the soldiers this many steps angrier (calm, firm, angry, last warning) ...")]
        [Min(0)] public int angrierPerVisit = 1;
        [Tooltip("... up to this many extra steps.")]
        [Min(0)] public int mostExtraAnger = 2;
        [Tooltip("Seconds after the last warning that you have to stay close for the shot to be fired (it needs a recording in the sound library's Warning Shots).")]
        [Min(0.5f)] public float shotAfterLastWarningSeconds = 3f;

        /// <summary>
        /// A shout's volume is a blend from calm to angry by its heat. A heat of 0.5 gives 0.875
        /// with these defaults.
        /// </summary>
        [Header("What you hear (volume 0 to 1)")]
        [Tooltip("A calm shout, and an angry one.")]
        [Range(0f, 1f)] public float calmVolume = 0.75f;
        [Range(0f, 1f)] public float angryVolume = 1f;
        /// <summary>
        /// Played from the shooter's muzzle when there is one, and heard out to 160 metres.
        /// </summary>
        [Tooltip("The warning shot.")]
        [Range(0f, 1f)] public float shotVolume = 1f;

        /// <summary>
        /// Breathing plays only within this distance, and is heard out to 6 metres beyond it.
        /// </summary>
        [Header("Gas-mask breathing, heard close to a soldier")]
        [Min(1f)] public float breathingWithin = 12f;
        [Range(0f, 1f)] public float breathingVolume = 0.7f;

        /// <summary>
        /// Chatter starts inside this distance and is heard out to it. Leaving resets the timer, so
        /// coming back waits 4 to 12 seconds for the first bit.
        /// </summary>
        [Header("Handset chatter, heard faintly from the checkpoint")]
        [Min(1f)] public float chatterWithin = 70f;
        /// <summary>
        /// A new wait is drawn even when a shout is playing and the bit is skipped.
        /// </summary>
        [Tooltip("Seconds between one bit of chatter and the next (shortest, longest).")]
        public Vector2 chatterEverySeconds = new Vector2(25f, 70f);
        [Range(0f, 1f)] public float chatterVolume = 0.5f;
    }
}
