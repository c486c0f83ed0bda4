using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net
{
    public class CoopLobby : NetworkBehaviour
    {
        public NetworkList<LobbySeat> Seats;
        public NetworkList<LobbyChatLine> Chat;

        public readonly NetworkVariable<bool> RunGoing = new NetworkVariable<bool>();
        public readonly NetworkVariable<FixedString128Bytes> WhyNotStart =
            new NetworkVariable<FixedString128Bytes>();
        public readonly NetworkVariable<int> Capacity = new NetworkVariable<int>(LobbyRules.MaxPlayers);
        /// <summary>the host's room code, cut to 30 characters</summary>
        public readonly NetworkVariable<FixedString64Bytes> JoinCode = new NetworkVariable<FixedString64Bytes>();
        /// <summary>how many players were present when the house load began</summary>
        public readonly NetworkVariable<int> HouseStarters = new NetworkVariable<int>();
        /// <summary>how many of them have finished loading it</summary>
        public readonly NetworkVariable<int> HouseLoaded = new NetworkVariable<int>();

        public static CoopLobby Instance { get; private set; }

        private readonly LobbyChatRules chat = new LobbyChatRules();

        private LobbyRules rules;

        // domain reload with scene reload disabled keeps statics alive.
        // why: a stale Instance from a previous world would answer for this one — and
        // IAmLeader is answered from it
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Instance = null; }

        /// <summary>
        /// the host starts counting the house load. value is who was here when it
        /// began, and the loaded count starts over from zero
        /// </summary>
        public void ServerHouseLoading(int starters)
        {
            HouseStarters.Value = starters;
            // Restarting the count always begins from zero loaded.
            HouseLoaded.Value = 0;
        }

        /// <summary>one more player has loaded. kept under the target</summary>
        public void ServerOneLoadedTheHouse()
        {
            // Reports beyond the starters are ignored. With 3 starters, the count stops at 3.
            if (HouseLoaded.Value < HouseStarters.Value) HouseLoaded.Value++;
        }

        public LobbyRules Rules => rules;

        private void Awake()
        {
            // Netcode only syncs NetworkLists that exist before the object spawns, so they are
            // built here rather than in OnNetworkSpawn.
            Seats = new NetworkList<LobbySeat>();
            Chat = new NetworkList<LobbyChatLine>();
        }

        public override void OnNetworkSpawn()
        {
            Instance = this;
            // On clients, rules stays null, so every Server* method and Push return early there.
            if (!IsServer) return;

            rules = new LobbyRules(CharacterRoster.Load(), CoopNetwork.ServerCapacity);
            Capacity.Value = rules.Capacity;
            JoinCode.Value = CoopNetwork.ServerJoinCode.Length > 30
                ? CoopNetwork.ServerJoinCode.Substring(0, 30) : CoopNetwork.ServerJoinCode;

            // everyone who connected before this existed
            foreach (ulong id in NetworkManager.ConnectedClientsIds) ServerJoin(id);
            // This covers the case where nobody was connected yet, so Seats and WhyNotStart are
            // still published.
            Push();
        }

        public override void OnNetworkDespawn()
        {
            // Instance is cleared only if it still points here, so a newer lobby is not wiped.
            if (Instance == this) Instance = null;
        }

        // ---- server ------------------------------------------------------
        //
        // OnDestroy clears Instance under the same rule as OnNetworkDespawn, in case
        // the despawn path is ever skipped.
        public override void OnDestroy()
        {
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Somebody connected — seat them. Refused while a run is going or when
        /// the lobby rules turn them away.
        /// </summary>
        public bool ServerJoin(ulong clientId)
        {
            // Before spawn, or on a client, a join is not refused.
            if (rules == null) return true;
            // A client that is already seated counts as joined. Seating someone twice is harmless,
            // as with the sweep at spawn plus a connect callback.
            if (rules.Find(clientId) != null) return true;
            if (RunGoing.Value || !rules.Join(clientId)) return false;
            Push();
            return true;
        }

        /// <summary>
        /// In-game rejoin: seat the player regardless of lobby state and put them
        /// back straight into their slot with their previous character.
        /// This is a privileged version of ServerJoin + Pick + SetReady.
        /// </summary>
        public void ServerRejoin(ulong clientId, int character, bool wasLeader = false)
        {
            if (rules == null) return;
            // A player who is already seated skips Join but is still re-picked and readied. If
            // Join refuses, nothing changes.
            if (rules.Find(clientId) == null &&
                !rules.Join(clientId, wasLeader)) return;
            rules.Pick(clientId, character);
            rules.SetReady(clientId, true);
            Push();
        }
        /// <summary>Whether the given client is the lobby leader.</summary>
        public bool ServerIsLeader(ulong clientId) => rules != null && rules.Leader == clientId;

        /// <summary>
        /// Dropping the sender's chat state means a later client with the same id starts fresh.
        /// </summary>
        public void ServerLeave(ulong clientId) { if (rules == null) return; rules.Leave(clientId); chat.Forget(clientId); Push(); }

        public void ServerBackInLobby()
        {
            if (rules == null) return;
            RunGoing.Value = false;
            // Everyone must ready again before the next start.
            rules.UnreadyAll();
            Push();
        }

        /// <summary>
        /// Rules-level seats -> presentation seats. The first player holds the lead.
        /// </summary>
        private void Push()
        {
            if (rules == null) return;
            // Every change rebuilds the whole list rather than patching single seats.
            Seats.Clear();
            for (int i = 0; i < rules.Players.Count; i++)
            {
                LobbyPlayer p = rules.Players[i];
                // Clients read leadership from this flag, so to them the leader is whoever is
                // first in rules.Players.
                Seats.Add(new LobbySeat { clientId = p.clientId, character = p.character, ready = p.ready, leader = i == 0 });
            }
            // A null reason is stored as empty text.
            WhyNotStart.Value = rules.WhyNotStart() ?? "";
        }

        // ---- calls from clients ------------------------------------------

        [Rpc(SendTo.Server)] public void PickRpc(int character, RpcParams rpcParams = default)
        {
            // Picks and ready flags are frozen while a run is going.
            if (RunGoing.Value) return;
            rules.Pick(rpcParams.Receive.SenderClientId, character);
            Push();
        }

        [Rpc(SendTo.Server)] public void ReadyRpc(bool ready, RpcParams rpcParams = default)
        {
            if (RunGoing.Value) return;
            rules.SetReady(rpcParams.Receive.SenderClientId, ready);
            Push();
        }

        /// <summary>
        /// Leader only. Starts the run for every seat.
        /// </summary>
        [Rpc(SendTo.Server)] public void StartRpc(RpcParams rpcParams = default)
        {
            if (RunGoing.Value) return;
            if (!rules.CanStart(rpcParams.Receive.SenderClientId)) return;

            // This is set before ServerStartRun so anything the start triggers already sees a run
            // going, and ServerJoin refuses newcomers. It is rolled back if the start fails.
            RunGoing.Value = true;
            if (!CoopNetwork.Instance.ServerStartRun())
            {
                RunGoing.Value = false; // a failed start leaves the lobby usable
                return;
            }
            // Chat is cleared only after a successful start. A failed start keeps the log.
            ServerClearChat();   // fresh slate for the next lobby
        }

        /// <summary>
        /// Anyone. The sender is taken from the call, not from anything the client wrote.
        /// </summary>
        [Rpc(SendTo.Server)] public void SayRpc(string text, RpcParams rpcParams = default)
        {
            ServerSay(rpcParams.Receive.SenderClientId, text);
        }

        /// <summary>The server half of a say.</summary>
        public bool ServerSay(ulong sender, string text)
        {
            if (!IsServer || rules == null || RunGoing.Value) return false;
            if (text == null || text.Length > 800) return false;

            LobbyPlayer p = rules.Find(sender);
            if (p == null) return false;   // a client cannot speak for a seat it doesn't hold

            int seat = 1;
            // The seat is the 1-based position in rules.Players, so the third player gets 3. Find
            // succeeded, so the default of 1 is always overwritten.
            for (int i = 0; i < rules.Players.Count; i++) if (rules.Players[i].clientId == sender) seat = i + 1;

            LobbyChatEntry e = chat.Say(sender, p.character, seat, text, Time.realtimeSinceStartupAsDouble);
            // A null from the chat rules refuses the line, and nothing reaches the synced log.
            if (e == null) return false;

            Chat.Add(new LobbyChatLine {
                number = e.number, sender = sender, character = e.character, seat = e.seat,
                text = e.text
            });
            while (Chat.Count > LobbyChatRules.HistorySize) Chat.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// Only the server may write the NetworkList. The Count check avoids sending a clear when
        /// the log is already empty.
        /// </summary>
        public void ServerClearChat() { chat.Clear(); if (IsServer && Chat.Count > 0) Chat.Clear(); }

        // ---- back to lobby (in-run UI) -----------------------------------

        /// <summary>
        /// The leader at any time, anyone once the run is over.
        /// </summary>
        [Rpc(SendTo.Server)] public void BackToLobbyRpc(RpcParams rpcParams = default)
        {
            if (!RunGoing.Value) return;
            // With no spawned CoopRun, the run counts as not over, so only the leader may go back.
            bool gameOver = CoopRun.Instance != null && CoopRun.Instance.IsSpawned
                            && CoopRun.Instance.Outcome.Value != RunOutcome.None;
            if (rules.Leader != rpcParams.Receive.SenderClientId && !gameOver) return;
            CoopNetwork.Instance.ServerBackToLobby(false);
        }

        // ---- read from anywhere -------------------------------------------

        public bool TryGetSeat(ulong clientId, out LobbySeat seat)
        {
            foreach (LobbySeat s in Seats) if (s.clientId == clientId) { seat = s; return true; }
            seat = default;
            return false;
        }

        public bool IsTaken(int character, out LobbySeat by)
        {
            foreach (LobbySeat s in Seats) if (s.character == character) { by = s; return true; }
            by = default;
            return false;
        }

        public static bool IAmLeader()
        {
            return Instance != null && CoopNetwork.Instance != null
                   && Instance.TryGetSeat(CoopNetwork.Instance.LocalId, out LobbySeat s) && s.leader;
        }

        /// <summary>Which character a given client picked, for everyone else's labels.</summary>
        public int CharacterOf(ulong clientId)
        { return TryGetSeat(clientId, out LobbySeat s) ? s.character : -1; }
    }
}
