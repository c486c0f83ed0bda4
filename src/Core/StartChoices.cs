using Husk.Net;
using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// The two things a player is asked about before the game starts: the
    /// flash warning, and sharing performance numbers. The sharing answer
    /// itself is GameSettings.SharePerformance; this only keeps whether it
    /// was ever given.
    /// </summary>
    public static class StartChoices
    {
        /// <summary>
        /// Every key carries the settings' prefix.
        /// </summary>
        private static string Key(string name) { return GameSettings.StorePrefix + name; }

        /// <summary>
        /// The flash warning's "don't show me this again".
        /// </summary>
        public static bool SkipFlashWarning
        {
            // A missing key reads as 0, so the warning is shown.
            get { return PlayerPrefs.GetInt(Key("skipFlashWarning"), 0) == 1; }
            set
            {
                PlayerPrefs.SetInt(Key("skipFlashWarning"), value ? 1 : 0);
                // Saved at once, not left for a later save.
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Whether the player has ever answered the question about sharing
        /// performance numbers.
        /// </summary>
        public static bool ShareAnswered
        {
            get { return PlayerPrefs.GetInt(Key("sharePerfAnswered"), 0) == 1; }
            private set
            {
                PlayerPrefs.SetInt(Key("sharePerfAnswered"), value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// The panel's answer: stores it in the game settings and marks the
        /// question answered.
        /// </summary>
        public static void AnswerShare(bool share)
        {
            // SharePerformance alone does not allow sending. MaySendPerformance also needs
            // ShareAnswered, which is set last here.
            GameSettings.SharePerformance = share;
            GameSettings.Save();
            ShareAnswered = true;
        }

        /// <summary>
        /// The settings panel changed the choice: the question counts as
        /// answered.
        /// </summary>
        public static void ShareChosenInSettings()
        {
            ShareAnswered = true;
        }

        /// <summary>
        /// Whether performance numbers may be sent: only once answered, and
        /// only if the answer was yes.
        /// </summary>
        public static bool MaySendPerformance { get { return ShareAnswered && GameSettings.SharePerformance; } }

        /// <summary>
        /// For tests: forgets both answers, as for a new player.
        /// </summary>
        public static void ForgetForTests()
        {
            PlayerPrefs.DeleteKey(Key("skipFlashWarning"));
            PlayerPrefs.DeleteKey(Key("sharePerfAnswered"));
        }
    }
}
