using System;
using System.Collections.Generic;

namespace Husk.Net
{
    public class LobbyPlayer
    {
        public ulong clientId;
        /// <summary>Index into the shared CharacterRoster, or -1 for nobody yet.</summary>
        public int character = -1;
        public bool ready;
    }

    /// <summary>
    /// The room's claims, without the room: who is here, who picked what,
    /// who is ready, and who may start. MonoBehaviour-free so a test can
    /// reach it.
    ///
    /// The player at the head of the list is the leader; only they may start.
    /// </summary>
    public class LobbyRules
    {
        /// <summary>The most players a lobby ever admits.</summary>
        public const int MaxPlayers = 4;
        public IReadOnlyList<LobbyPlayer> Players => players;

        /// <summary>capacity clamps to 1..MaxPlayers.</summary>
        public LobbyRules(CharacterRoster roster, int capacity = MaxPlayers)
        {
            this.roster = roster;
            // For example, 0 or 7 becomes MaxPlayers (4), and 2 stays 2.
            Capacity = ClampCapacity(capacity);
        }

        /// <summary>The party's cap, 1..MaxPlayers; anything outside that
        /// range reads as MaxPlayers.</summary>
        public static int ClampCapacity(int wanted) => wanted >= 1 && wanted <= MaxPlayers ? wanted : MaxPlayers;

        /// <summary>How many players this lobby will admit.</summary>
        public int Capacity { get; }
        /// <summary>How many seats are taken right now.</summary>
        public int Count => players.Count;
        /// <summary>True when no more joiners can be admitted.</summary>
        public bool IsFull => players.Count >= Capacity;

        readonly CharacterRoster roster;
        readonly List<LobbyPlayer> players = new List<LobbyPlayer>();

        /// <summary>
        /// Null when the client has not joined.
        /// </summary>
        public LobbyPlayer Find(ulong clientId) => players.Find(p => p.clientId == clientId);

        /// <summary>False once the lobby is full or the client is already here.</summary>
        public bool Join(ulong clientId) => Join(clientId, false);

        /// <summary>
        /// asLeader puts the joiner at the head of the list, which makes them
        /// the leader; otherwise they join at the end.
        /// </summary>
        public bool Join(ulong clientId, bool asLeader)
        {
            // A duplicate join is refused even with asLeader, so a client already here cannot take
            // the lead this way.
            if (IsFull || Find(clientId) != null) return false;
            var p = new LobbyPlayer { clientId = clientId };
            // The current leader moves to second place.
            if (asLeader) players.Insert(0, p);
            else players.Add(p);
            return true;
        }

        /// <summary>
        /// Leave the room; the character that player held is free again.
        /// </summary>
        public void Leave(ulong clientId) => players.RemoveAll(p => p.clientId == clientId);

        /// <summary>Who is holding this character right now, or null.</summary>
        public LobbyPlayer Holder(int character) => character >= 0
            ? players.Find(p => p.character == character)
            : null;

        /// <summary>True when the claim was recorded or already the player's.
        /// A new choice takes the player's ready flag back.</summary>
        public bool Pick(ulong clientId, int character)
        {
            var p = Find(clientId);
            // Refused for a client not in the room, a missing roster, or a character the roster
            // will not allow.
            if (p == null || roster == null || !roster.CanPick(character)) return false;

            // Refuse a character someone else has, rather than say yes and set
            // it twice. Whoever is laggier would otherwise win silently.
            var held = Holder(character);
            // Choosing the character you already hold succeeds and keeps your ready flag.
            if (held != null) return held == p;

            p.character = character;
            // A new character has to be confirmed again before the start.
            p.ready = false;
            return true;
        }

        /// <summary>True when the flag was recorded. Ready needs a character.</summary>
        public bool SetReady(ulong clientId, bool ready)
        {
            var p = Find(clientId);
            // Clearing ready always works for a player in the room. Only setting it needs a
            // character.
            if (p == null || (ready && p.character < 0)) return false;
            p.ready = ready;
            return true;
        }

        /// <summary>
        /// Characters stay picked. Only the readiness is taken back.
        /// </summary>
        public void UnreadyAll()
        {
            foreach (var p in players) p.ready = false;
        }

        /// <summary>Why the party would not start this moment, or null when it would.</summary>
        public string WhyNotStart()
        {
            // The pick check comes before the ready check. Ready needs a character, so a missing
            // pick is the real reason.
            if (players.Count == 0) return "Nobody is here.";
            foreach (var p in players)
                if (p.character < 0) return "Everyone has to pick a character.";
            foreach (var p in players)
                if (!p.ready) return "Waiting for everyone to be ready.";
            return null;
        }

        /// <summary>
        /// Only the head of the list may start. When the leader leaves, the next player in the list
        /// leads.
        /// </summary>
        public bool CanStart(ulong clientId) =>
            Leader == clientId && WhyNotStart() == null;
        // The head of the table, or null when nobody is sitting.
        public ulong? Leader => players.Count > 0 ? players[0].clientId : (ulong?)null;
    }
}
