using Husk.Core;
using UnityEngine;

namespace Husk.Net
{
    /// <summary>
    /// Who THIS machine is: the roster id of the character the local
    /// player controls, or null when offline or not yet known.
    /// </summary>
    public static class LocalCharacter
    {
        /// <summary>
        /// Runs before any scene loads, so a ForTests value set in an earlier play session does not
        /// carry over when statics are not reloaded.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => ForTests = null;

        public static string ForTests;

        public static string Id
        {
            get
            {
                // An override set for tests wins even when offline.
                if (ForTests != null) return ForTests;
                if (!GameManager.Online) return null;
                // The first non-null player marked IsMine decides the result.
                for (int i = 0; i < NetPlayer.All.Count; i++)
                {
                    var p = NetPlayer.All[i];
                    if (p != null && p.IsMine) return IdOf(p);
                }
                return null;
            }
        }

        /// <summary>
        /// A player's character as a stable roster entry id rather than an
        /// index, or null when the player or the entry is missing.
        /// </summary>
        public static string IdOf(NetPlayer p)
        {
            // Null when the roster has no entry for this index.
            var c = p != null ? CharacterRoster.Load().Get(p.Character.Value) : null;
            return c != null ? c.id : null;
        }

        /// <summary>
        /// The local character's name from the roster, or "You" when there
        /// is none.
        /// </summary>
        public static string NameOrYou()
        {
            var id = Id;
            if (id == null) return Texts.T("You");
            var roster = CharacterRoster.Load();
            for (int i = 0; i < roster.Count; i++)
                if (roster.Get(i).id == id) return roster.NameOf(i);
            return "You";
        }
    }
}
