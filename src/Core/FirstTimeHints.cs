/*
 * Stores two first-time hint settings in PlayerPrefs, under keys that start with
 * GameSettings.StorePrefix: whether hints are on, and which hints have been seen. It also builds
 * the words for each hint. The Book property loads a HintBook when first needed and caches it. It
 * loads it again whenever the prefix changes, and the other members read and change hints only
 * through it. On, ShowAgain and Save write both values back and flush PlayerPrefs. Text pairs each
 * HintId with its key as currently bound.
 */
using UnityEngine;
using Husk.Items;

namespace Husk.Core
{
    /// <summary>
    /// The little notes that appear the first time the player meets something.
    /// </summary>
    public static class FirstTimeHints
    {
        static HintBook book;
        /// <summary>
        /// The prefix the cached book was read under. Book compares it on every access, so a
        /// changed prefix loads that store's data.
        /// </summary>
        static string loadedUnder;

        /// <summary>
        /// Clearing the cache here means a new play session never reuses the last session's book,
        /// even when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            book = null;
            loadedUnder = null;
        }

        static string Key(string name) { return GameSettings.StorePrefix + name; }

        public static HintBook Book
        {
            get
            {
                // For example, if the prefix changes while a book is cached, book is not null but
                // loadedUnder differs, so a fresh book is read.
                if (book == null || loadedUnder != GameSettings.StorePrefix)
                {
                    book = new HintBook();
                    loadedUnder = GameSettings.StorePrefix;
                    // A missing key returns the default of 1, so hints are on until the player
                    // turns them off.
                    book.On = PlayerPrefs.GetInt(Key("hints"), 1) == 1;
                    // When nothing has been saved yet, the book loads from an empty string.
                    book.Load(PlayerPrefs.GetString(Key("hintsSeen"), ""));
                }
                return book;
            }
        }

        /// <summary>On by default.</summary>
        public static bool On
        {
            get { return Book.On; }
            set { Book.On = value; Save(); }
        }

        public static void ShowAgain() { Book.ForgetSeen(); Save(); }

        public static void Save()
        {
            var b = Book;
            PlayerPrefs.SetInt(Key("hints"), b.On ? 1 : 0);
            PlayerPrefs.SetString(Key("hintsSeen"), b.Save());
            // Writes to disk now instead of waiting for the game to quit.
            PlayerPrefs.Save();
        }

        public static void ForgetForTests()
        {
            PlayerPrefs.DeleteKey(Key("hints"));
            PlayerPrefs.DeleteKey(Key("hintsSeen"));
            // Nulling book alone forces the next Book access to reload, which then finds the
            // defaults because both keys are gone.
            book = null;
        }

        /// <summary>The words for each hint, and the key it is about, named as the
        /// player has bound it now.</summary>
        public static (string key, string text) Text(HintId id)
        {
            string K(GameKey k) => KeyBindings.Key(k);
            // Labels a key that must be held, through the translatable format.
            string Hold(string key) => Texts.F("{0} (hold)", key);
            switch (id)
            {
                case HintId.Lighter: return (K(GameKey.Lighter), Texts.T("Flick the lighter on or off. It is your only light, and its fuel runs down."));
                case HintId.BurnCorn: return (Hold(K(GameKey.Burn)), Texts.T("Burn the corn back with the lighter. It grows again after a few seconds."));
                case HintId.SprayCan: return (Hold(K(GameKey.Burn)), Texts.T("With a spray can and an empty left hand, the flame becomes a flamethrower: it reaches further and uses the can up."));
                case HintId.Bag: return (Hold(K(GameKey.Bag)), Texts.F("Open your bag. Click a thing to hold it in your left hand; {0} uses it, {1} puts it back.", K(GameKey.Use), K(GameKey.PutAway)));
                case HintId.Ladder: return (K(GameKey.Interact), Texts.F("Take hold of the ladder (or walk into it) and climb with {0} and {1}. Press again to step off at the top, or to let go.", K(GameKey.Forward), K(GameKey.Back)));
                case HintId.Revive: return (Hold(K(GameKey.Interact)), Texts.T("A friend is down. Stand by them and hold to help them up before it is too late."));
                case HintId.Radio: return (K(GameKey.RadioPlay) + "  " + K(GameKey.RadioNext), Texts.F("The radio in your hand: play, and the next station. {0} and {1} turn the dial.", K(GameKey.RadioTuneDown), K(GameKey.RadioTuneUp)));
                case HintId.ShutPlace: return (K(GameKey.Interact), Texts.T("Drawers, wardrobes, cupboards and chests open. Things are often hidden inside."));
                // Unlike the other hints, this one uses a fixed "K" rather than a player binding.
                case HintId.DebugMode: return ("K", Texts.T("This PC has a playtester code: K turns debug mode on and off. It shows what is left to find and lists its own keys."));
                // Any other id gets an empty key and empty text.
                default: return ("", "");
            }
        }
    }
}
