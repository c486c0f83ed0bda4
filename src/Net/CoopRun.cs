/*
 * Runs a co-op game session, with the server deciding everything that matters and clients only
 * asking. On spawn, every peer registers the singleton, loads tuning and finds the doors in a
 * stable order. The server then rolls the seed, sets up the radio and debug flags, and builds the
 * RunRules roster from the connected players who have bodies. Every peer spawns items from that
 * seed. Client requests go through the Ask methods to server RPCs, which check that the run is
 * live, the player is up, and reach and cooldowns allow it, then broadcast the result to everyone.
 * ServerDamage applies hurt through the rules after its exemptions.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net
{
    public partial class CoopRun : NetworkBehaviour
    {
        /// <summary>
        /// Set in OnNetworkSpawn; despawn and destroy clear it only while it still points at this
        /// object, so a newer run's instance is left alone.
        /// </summary>
        public static CoopRun Instance { get; private set; }
        /// <summary>
        /// Runs at Unity's subsystem registration, so these statics start empty in each play
        /// session even when domain reload is turned off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; carriedBack = null; }

        private CoopTuning tuning;
        private Husk.Items.ItemSpawner spawner;
        private Husk.World.Door exitDoor;
        /// <summary>
        /// Horizontal centre of the exit door's renderer bounds, held at the door's own height.
        /// </summary>
        private Vector3 exitCentre;
        private RunRules rules;
        /// <summary>
        /// Flat unit direction from the average item spawn point toward the exit, so it points out
        /// of the play area.
        /// </summary>
        private Vector3 outward;

        public CoopTuning Tuning => tuning;
        public RunRules Rules => rules;
        public float LobbyAt => lobbyAt;

        /// <summary>
        /// Server time before which further lead requests are dropped, 5 seconds after an accepted
        /// one.
        /// </summary>
        float yukiLeadAllowedAt;
        /// <summary>
        /// A single cooldown shared by all players: no one can pet the dog until this server time
        /// passes.
        /// </summary>
        float dogPettedUntil;
        /// <summary>
        /// Static so it outlives this object; TakeCarriedBack hands it out once and then clears it.
        /// </summary>
        static Vector4? carriedBack;
        bool[] doorShown;
        float censusAt;
        bool doorUsedUp;
        /// <summary>
        /// Fallback max health, used when the player prefab or its tuning can't be loaded.
        /// </summary>
        const float MostAFallTakes = 100f;
        public const int MimicCount = 2;
        float lastHeldSent;
        NetworkList<byte> shutOpen;
        RunTally tally;
        Husk.Cards.BlackjackTable serverTable;

        public override void OnNetworkSpawn()
        {
            Instance = this;
            RunSummary.Last = null;
            tuning = CoopTuning.Load();
            spawner = FindAnyObjectByType<Husk.Items.ItemSpawner>();
            FindDoors();

            if (IsServer)
            {
                // Random.Range's upper bound is exclusive for ints, so the seed falls in 1 to
                // int.MaxValue - 1. It is set here, before the spawn below reads it.
                seed.Value = Random.Range(1, int.MaxValue);
                var radio = FindAnyObjectByType<Husk.Items.Radio>();
                // The radio's shared state starts at the scene radio's position and yaw, on its
                // start station, with version 1.
                if (radio != null)
                    Radio.Value = new RadioNet
                    {
                        carrier = ulong.MaxValue, controller = ulong.MaxValue,
                        place = 0, position = radio.transform.position,
                        yaw = radio.transform.eulerAngles.y, version = 1,
                        station = (byte)radio.StartStation, recordsOn = true,
                    };
                // Whether debug is allowed is decided on the server from host status, whether this
                // is a Steam game, the playtester link and the launch flag.
                DebugAllowed.Value = Husk.Net.Steam.SteamSessionRules.DebugAllowed(
                    IsHost,
                    CoopNetwork.Instance != null && CoopNetwork.Instance.IsSteamGame,
                    Husk.Net.Steam.PlaytesterLink.HostIsPlaytester, CoopLaunch.AllowDebug);

                float maxHealth;
                PlayerTuningNumbers(out maxHealth);
                rules = new RunRules(maxHealth, tuning.reviveSeconds, tuning.reviveHealth, tuning.reviveReach);
                // Connected clients without a NetPlayer body are left out of both the rules roster
                // and the tally.
                foreach (var id in NetworkManager.ConnectedClientsIds)
                {
                    var body = NetPlayer.Of(id);
                    if (body != null) rules.Add(id);
                    if (body != null) ServerTallyJoin(id, body);
                }

                // Pushed once, after the whole roster is built, rather than once per player.
                SyncAll();
                Debug.Log($"[HUSK co-op] Run started with {rules.Players.Count} players.");
            }

            // Every peer spawns from the same seed, so the item layouts match without each item
            // being sent.
            if (spawner != null) spawner.SpawnFromSeed(seed.Value);
            ShutPlacesSpawned();
            TableSpawned();
            PlaneSpawned();

            Outcome.OnValueChanged += (_, now) =>
            {
                // Only a finished outcome ends the run locally; changes back to None are
                // ignored.
                if (now == RunOutcome.None) return;
                if (Husk.Core.GameManager.Instance != null)
                    Husk.Core.GameManager.Instance.CoopRunOver(now);
                if (CoopNetwork.Instance != null)
                    CoopNetwork.Instance.ClientRunOver();
            };

            // Only clients get ClientRunBegan here; the server's path doesn't call it.
            if (!IsServer && CoopNetwork.Instance != null)
                CoopNetwork.Instance.ClientRunBegan();
        }

        public override void OnNetworkDespawn()
        {
            if (Instance == this) Instance = null;
        }

        public override void OnDestroy()
        {
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Static, so it works before any run exists; the prefab is loaded again on every call.
        /// </summary>
        public static float MaxHealth()
        {
            float maxHealth;
            PlayerTuningNumbers(out maxHealth);
            return maxHealth;
        }

        static void PlayerTuningNumbers(out float maxHealth)
        {
            maxHealth = MostAFallTakes;
            var prefab = Resources.Load<GameObject>("Net/NetPlayer");
            var player = prefab != null ? prefab.GetComponent<Husk.Player.PlayerController>() : null;
            if (player != null && player.Tuning != null) maxHealth = player.Tuning.maxHealth;
        }

        void FindDoors()
        {
            // The door's position in this sorted array is the index that DoorRpc and AskForDoor
            // send over the network.
            doors = FindObjectsByType<Husk.World.Door>(FindObjectsSortMode.None);

            // Every copy of the game must agree on which doors are doors and which stay shut,
            // whatever order Unity happens to find them in.
            System.Array.Sort(doors, (a, b) => string.CompareOrdinal(PathOf(a.transform), PathOf(b.transform)));

            // If more than one door is marked as an exit, the last one in path order wins.
            foreach (var door in doors)
                if (door.isExit)
                {
                    exitDoor = door;
                    var border = door.GetComponentInChildren<Renderer>();
                    exitCentre = border != null ? border.bounds.center : door.transform.position;
                    exitCentre.y = door.transform.position.y;
                }

            // With no spawn points, the average stays at the origin and outward points from there.
            var where = Vector3.zero;
            var spawns = FindObjectsByType<Husk.Items.ItemSpawnPoint>(FindObjectsSortMode.None);
            foreach (var sp in spawns) where += sp.transform.position;
            if (spawns.Length > 0) where /= spawns.Length;

            outward = exitCentre - where;
            outward.y = 0;
            // A spread under 0.1 units (squared 0.01) can't give a usable direction, so outward
            // falls back to world forward.
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.forward;
        }

        /// <summary>
        /// A point 0.6 units past the exit centre along outward.
        /// </summary>
        public Vector3 OutsideTheDoor => exitCentre + outward * 0.6f;

        /// <summary>
        /// Height is ignored. With outward (0,0,1) and an escapeReach of 3, an offset of (1,5,2)
        /// flattens to (1,0,2): the length is 2.24, within 3, and the dot product is 2, which is at
        /// least 0.1, so it counts as outside. An offset of (0,0,-1) gives a dot of -1, which is
        /// inside.
        /// </summary>
        public bool IsOutside(Vector3 position)
        {
            var d = position - exitCentre;
            d.y = 0;
            return d.magnitude <= tuning.escapeReach && Vector3.Dot(d, outward) >= 0.1f;
        }

        /// <summary>
        /// Builds the full hierarchy path, for example "House#0/Door#2". The sibling index keeps
        /// objects with the same name apart.
        /// </summary>
        static string PathOf(Transform t)
        {
            var path = t.name + "#" + t.GetSiblingIndex();
            for (var p = t.parent; p != null; p = p.parent) path = p.name + "#" + p.GetSiblingIndex() + "/" + path;
            return path;
        }

        public void AskToTake(PickupKind kind, int index) => TakeRpc(kind, index);

        /// <summary>
        /// Cans are found by reference in the spawner's list. A can that isn't listed sends
        /// nothing.
        /// </summary>
        public void AskToTake(Husk.Items.FuelPickup can)
        {
            int i = spawner != null ? IndexOf(spawner.FuelCans, can) : -1;
            if (i >= 0) TakeRpc(PickupKind.Fuel, i);
        }

        /// <summary>
        /// Comfort pickups carry their own index instead of being looked up.
        /// </summary>
        public void AskToTake(Husk.Items.ComfortPickup thing) => TakeRpc(PickupKind.Comfort, thing.index);

        public void AskToTake(Husk.Items.SprayPickup can)
        {
            int i = spawner != null ? IndexOf(spawner.SprayCans, can) : -1;
            if (i >= 0) TakeRpc(PickupKind.Spray, i);
        }

        public void AskForDoor(Husk.World.Door door, Vector3 from)
        {
            int i = System.Array.IndexOf(doors, door);
            if (i >= 0) DoorRpc(i, from);
        }

        public void AskToHelp(ulong downedPlayer, bool holding) => HelpRpc(downedPlayer, holding);

        public void AskYukiLead(Vector3 target) => YukiLeadRpc(target);

        /// <summary>
        /// Checks, in order: the run is live, the 5 second cooldown has passed, the sender plays
        /// the V character, and the target is finite and within 400 units of the sender.
        /// </summary>
        [Rpc(SendTo.Server)]
        void YukiLeadRpc(Vector3 target, RpcParams rpcParams = default)
        {
            var who = rpcParams.Receive.SenderClientId;
            if (rules == null || Outcome.Value != RunOutcome.None) return;
            if (Time.time < yukiLeadAllowedAt) return;
            var body = NetPlayer.Of(who);
            if (body == null || body.Character.Value != Husk.Creatures.VDogKeeper.VIndex()) return;
            if (!Finite(target) || Vector3.Distance(body.transform.position, target) > 400f) return;
            yukiLeadAllowedAt = Time.time + 5f;
            YukiLeadingRpc(target);
        }

        /// <summary>
        /// A dedicated server has no dogs to show, so it returns early; the host and clients start
        /// the lead.
        /// </summary>
        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        void YukiLeadingRpc(Vector3 target)
        {
            if (IsServerOnly) return;
            foreach (var dog in FindObjectsByType<Husk.Creatures.VDog>(FindObjectsSortMode.None))
                dog.StartLead(target);
        }

        public void AskToPetDog() => PetDogRpc();

        /// <summary>
        /// The petter must be up. The distance is measured to the dog if it is present, otherwise
        /// to V's owner with extra room for the follow distance. For example, with petReach 1.5 and
        /// followDistance 3, the reach is 2.5 or 6.5.
        /// </summary>
        [Rpc(SendTo.Server)]
        void PetDogRpc(RpcParams rpcParams = default)
        {
            var who = rpcParams.Receive.SenderClientId;
            if (rules == null || Outcome.Value != RunOutcome.None) return;
            var player = rules.Find(who);
            if (player == null || player.state != RunPlayerState.Up) return;
            if (Time.time < dogPettedUntil) return;

            int vIndex = Husk.Creatures.VDogKeeper.VIndex();
            var petter = NetPlayer.Of(who);
            NetPlayer vOwner = null;
            // The first spawned player found playing V is treated as the dog's owner.
            foreach (var p in FindObjectsByType<NetPlayer>(FindObjectsSortMode.None))
                if (p.IsSpawned && p.Character.Value == vIndex) { vOwner = p; break; }

            if (petter == null || vOwner == null) return;
            var tune = Husk.Creatures.VDogTuning.Load();
            var yuki = vOwner.Yuki;
            var dogAt = yuki.present ? yuki.position : vOwner.transform.position;
            float reach = yuki.present ? tune.petReach + 1f : tune.followDistance + tune.petReach + 2f;
            if (Vector3.Distance(petter.transform.position, dogAt) > reach) return;

            dogPettedUntil = Time.time + tune.petSeconds;
            // byV tells the dogs whether V petted them.
            DogPettedRpc(who, petter.Character.Value == vIndex);
        }

        [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Server)]
        void DogPettedRpc(ulong who, bool byV)
        {
            if (IsServerOnly) return;
            var player = NetPlayer.Of(who);
            foreach (var dog in FindObjectsByType<Husk.Creatures.VDog>(FindObjectsSortMode.None))
                dog.StartPet(player != null ? player.transform : null, byV, NetworkManager.LocalClientId == who);
        }

        /// <summary>
        /// Compares references rather than Equals, and returns -1 if the item is absent.
        /// </summary>
        static int IndexOf<T>(IReadOnlyList<T> list, T thing) where T : class
        {
            for (int i = 0; i < list.Count; i++)
                if (ReferenceEquals(list[i], thing)) return i;
            return -1;
        }

        /// <summary>
        /// When checkReach is false, the reach and shut-place checks are skipped, but the run-live,
        /// player-up and already-taken checks still apply.
        /// </summary>
        void ServerTake(ulong who, PickupKind kind, int index, bool checkReach)
        {
            if (rules == null || Outcome.Value != RunOutcome.None) return;
            var player = rules.Find(who);
            if (player == null || player.state != RunPlayerState.Up) return;

            var thing = Find(kind, index);
            if (thing == null) return;
            if (checkReach && !CloseEnough(who, thing.transform.position)) return;
            if (checkReach && InAShutPlace(thing)) return;
            if (kind == PickupKind.Fuel && takenFuel.Contains(index)) return;
            if (kind == PickupKind.Spray && takenSpray.Contains(index)) return;
            if (kind == PickupKind.Comfort && takenComforts.Contains(index)) return;
            // The host may have begun the run carrying something, to warm it up
            if (kind == PickupKind.Item && Husk.Core.GameManager.Instance != null
                && Husk.Core.GameManager.Instance.Has((Husk.Items.ItemId)index)) return;
            if (kind == PickupKind.Thing && takenThings.Contains(index)) return;
            if (kind == PickupKind.PlanePart && takenPlaneThings.Contains(index)) return;
            if (kind == PickupKind.Dropped && !drops.ContainsKey(index)) return;

            if (kind == PickupKind.Thing || kind == PickupKind.Dropped || kind == PickupKind.PlanePart)
            {
                // Things, dropped items and plane parts go through their own path instead of
                // TakenRpc.
                ServerTakeThing(kind, index, who, thing as Husk.Items.ThingPickup);
            }
            else
            {
                // Only the Item kind actually calls ServerTakeInto. Because of the short-circuit,
                // other kinds pass without touching the bag, and fuel and spray never need bag
                // room.
                bool extraFits = kind != PickupKind.Item
                    || ServerTakeInto(who, Husk.Items.BagThing.Item((Husk.Items.ItemId)index));
                if (!extraFits) return;

                // Comfort objects in the bag are just objects
                if (kind == PickupKind.Comfort
                    && !(thing is Husk.Items.ComfortPickup cp && ServerTakeInto(who, cp.Thing))) return;

                // Reached only after every check, and for Item and Comfort only once the bag has
                // accepted the item.
                TakenRpc(kind, index, who);
            }
        }

        /// <summary>
        /// The door must be in range of the array, unlocked and within useReach of the sender, who
        /// must be up. The door is set to the opposite of its current open state.
        /// </summary>
        [Rpc(SendTo.Server)]
        void DoorRpc(int index, Vector3 from, RpcParams rpcParams = default)
        {
            var who = rpcParams.Receive.SenderClientId;
            if (index < 0 || index >= doors.Length || rules == null) return;

            var player = rules.Find(who);
            if (player == null || player.state != RunPlayerState.Up) return;

            var door = doors[index];
            if (door.locked || !CloseEnough(who, door.transform.position)) return;

            var body = NetPlayer.Of(who);
            // The client's reported origin is replaced by the server's own view of the body, 1.6
            // units up. The sent value is used only when there's no body, and only if it is
            // finite.
            if (body != null) from = body.transform.position + Vector3.up * 1.6f;
            else if (!Finite(from)) return;

            DoorSwungRpc(index, !door.IsOpen, from);
        }

        /// <summary>
        /// Holding records which downed player the sender is helping, with no further checks.
        /// Letting go stops that helper's revives and resyncs, but only if a hold was recorded.
        /// </summary>
        [Rpc(SendTo.Server)]
        void HelpRpc(ulong downedPlayer, bool holding, RpcParams rpcParams = default)
        {
            var who = rpcParams.Receive.SenderClientId;
            if (rules == null) return;

            if (holding)
            {
                helping[who] = downedPlayer;
            }
            else if (helping.Remove(who))
            {
                rules.StopRevivesBy(who);
                SyncAll();
            }
        }

        /// <summary>
        /// The key packs the client id above an 8-bit ask code: client 3 with code 2 gives 770.
        /// Time is recorded only when the ask is allowed, so repeated spam doesn't extend the
        /// window. Unscaled time keeps the limit working when the time scale changes.
        /// </summary>
        bool TooSoon(ulong who, Ask what, float seconds)
        {
            var key = ((long)who << 8) | (byte)what;
            var now = Time.unscaledTime;
            if (lastAsk.TryGetValue(key, out float last) && now - last < seconds) return true;
            lastAsk[key] = now;
            return false;
        }

        /// <summary>
        /// Restarts the timer when the action changes, or after a finished use has marked it with
        /// -1.
        /// </summary>
        void WatchUses(ulong id, NetPlayer body)
        {
            var doing = body.Action;
            if (doing == Husk.Items.PlayerAction.None) return;
            if (!useBegan.TryGetValue(id, out var t) || t.Item1 != doing || t.Item2 < 0f)
                useBegan[id] = (doing, Time.time);
        }

        /// <summary>
        /// No check is made without a body, for kinds with no action, or for uses under 0.5
        /// seconds. Otherwise the action must have run for at least 60% of the time, so a 3 second
        /// use needs 1.8 seconds. A successful check consumes the start, so one hold allows one
        /// use.
        /// </summary>
        bool UseTookItsTime(ulong who, Husk.Items.ThingKind kind, float seconds)
        {
            var did = Husk.Items.ThingUse.ActionFor(kind);
            if (NetPlayer.Of(who) == null || did == Husk.Items.PlayerAction.None || seconds < 0.5f) return true;
            if (!useBegan.TryGetValue(who, out var t) || t.Item1 != did || t.Item2 < 0f) return false;
            if (Time.time - t.Item2 < seconds * 0.6f) return false;
            useBegan[who] = (t.Item1, -1f);
            return true;
        }

        internal static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        internal static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);

        /// <summary>
        /// Uses the server's copy of the player's position, not anything the client reports.
        /// </summary>
        bool CloseEnough(ulong who, Vector3 where)
        {
            var player = NetPlayer.Of(who);
            return player != null && Vector3.Distance(player.transform.position, where) <= tuning.useReach;
        }

        /// <summary>
        /// Items are matched by their id rather than their list position. Dropped items come from a
        /// dictionary, and other kinds are looked up by list index. A missing spawner or a negative
        /// index gives null.
        /// </summary>
        Component Find(PickupKind kind, int index)
        {
            if (spawner == null || index < 0) return null;

            switch (kind)
            {
                case PickupKind.Item:
                    foreach (var it in spawner.Items) if (it != null && (int)it.id == index) return it;
                    return null;
                case PickupKind.Fuel:
                    return index < spawner.FuelCans.Count ? spawner.FuelCans[index] : null;
                case PickupKind.Spray:
                    return index < spawner.SprayCans.Count ? spawner.SprayCans[index] : null;
                case PickupKind.Comfort:
                    var comfort = Husk.Items.ComfortSpawner.Instance;
                    return comfort != null && index < comfort.Pickups.Count ? comfort.Pickups[index] : null;
                case PickupKind.Thing:
                    var things = Husk.Items.ThingSpawner.Instance;
                    return things != null && index < things.Pickups.Count ? things.Pickups[index] : null;
                case PickupKind.Dropped:
                    return droppedHere.TryGetValue(index, out var dropped) ? dropped : null;
                case PickupKind.PlanePart:
                    var plane = Husk.World.PlaneSite.Instance;
                    return plane != null && index < plane.Pickups.Count ? plane.Pickups[index] : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Exempt players, safe seats, plane hits, held players and the host's debug invincibility
        /// skip all of the following. Otherwise the hurt time is stamped and the player's own help
        /// entry is dropped even when the hit doesn't down them.
        /// </summary>
        public void ServerDamage(ulong clientId, float amount,
            Husk.Core.DeathCause cause = Husk.Core.DeathCause.Corn)
        {
            if (rules == null || invincible.Contains(clientId)) return;
            if (Husk.Core.SafeSeat.IsSafe(clientId)) return;
            if (ServerPlaneHit(clientId)) return;
            if (held.Contains(clientId)) return;
            if (IsHost && Husk.Core.DebugCheats.Invincible && clientId == NetworkManager.LocalClientId) return;

            if (rules.Damage(clientId, amount, cause))
            {
                Debug.Log($"[HUSK co-op] Player {clientId} is down ({cause}).");
                ServerTallyDowned(clientId, cause);
            }
            lastHurtAt[clientId] = Time.time;
            helping.Remove(clientId);
            SyncAll();
        }

        /// <summary>
        /// Returns the stored value once and clears it, so a second call returns false with a
        /// default vector.
        /// </summary>
        public static bool TakeCarriedBack(out Vector4 back)
        {
            back = carriedBack ?? default;
            if (carriedBack == null) return false;
            carriedBack = null;
            return true;
        }
    }
}
