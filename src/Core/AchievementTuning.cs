/*
 * Holds the thresholds that the achievement rules and their descriptions read, loaded once and
 * shared through Load.
 */
using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// Counts and limits the achievements use, kept in an asset so the numbers can
    /// change without touching code.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Achievement Tuning", fileName = "AchievementTuning")]
    public class AchievementTuning : ScriptableObject
    {
        [Tooltip("How many house items make \"Everything In Its Place\".")]
        public int houseItems = 8;

        [Tooltip("Minutes Willie must have been awake in the run for \"Steamboat Survivor\".")]
        public float willieAwakeMinutes = 10f;

        [Tooltip("Fly out within this many minutes of the start for \"Under the Wire\".")]
        public float quickExitMinutes = 45f;

        [Tooltip("\"Nobody Left Behind\" needs at least this many players in the run.")]
        public int nobodyLeftPlayers = 2;

        /// <summary>
        /// Cached by Load and cleared by ResetStatics at subsystem registration, so each play
        /// session loads it afresh.
        /// </summary>
        static AchievementTuning loaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            loaded = null;
        }

        public static AchievementTuning Load()
        {
            if (loaded == null) loaded = Resources.Load<AchievementTuning>("AchievementTuning");
            // Without an AchievementTuning asset in Resources, a fresh instance carries the field
            // defaults: 8 items, 10 minutes, 45 minutes and 2 players.
            if (loaded == null) loaded = CreateInstance<AchievementTuning>();
            return loaded;
        }
    }
}
