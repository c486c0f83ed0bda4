// Stand-in for Unity.Netcode.NetworkObject and NetworkBehaviour: spawning and despawning (OnNetworkSpawn /
// OnNetworkDespawn on the object's behaviours), ownership, and the RPC table the generated code fills.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed partial class NetworkObject : MonoBehaviour
    {
        // Run-time state only: a copy made by Instantiate starts unspawned.
        [NonSerialized] NetworkManager owner;
        [NonSerialized] internal bool everSpawned;

        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public ulong OwnerClientId { get; internal set; }
        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        [field: NonSerialized] public bool IsPlayerObject { get; internal set; }
        [field: NonSerialized] public bool IsSceneObject { get; internal set; }
        [field: NonSerialized] public bool DestroyWithScene { get; set; }
        public bool DontDestroyWithOwner;
        public NetworkManager NetworkManager => owner != null ? owner : NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsLocalPlayer => IsPlayerObject && IsOwner;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        /// <summary>Stands for the prefab's global id: a stable hash of its name.</summary>
        public uint PrefabIdHash { get { uint h = 2166136261; foreach (char c in name ?? "") h = (h ^ c) * 16777619; return h; } }

        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId, false, destroyWithScene);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, false, destroyWithScene);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, true, destroyWithScene);

        internal List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (var b in gameObject.GetComponentsInChildren<NetworkBehaviour>(true))
                if (b != null && b.NetworkObject == this) list.Add(b);
            return list;
        }

        /// <summary>
        /// Spawning here only updates this process: the object takes the next id from the manager's
        /// counter, enters its spawned table and runs OnNetworkSpawn on its active behaviours. No
        /// spawn message goes to any client, unlike Netcode for GameObjects, which replicates a
        /// spawned object to the connected clients.
        /// </summary>
        internal void SpawnInternal(ulong ownerId, bool asPlayer, bool destroyWithScene)
        {
            var m = NetworkManager;
            if (m == null || !m.IsListening) throw new NotListeningException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!m.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            owner = m;
            NetworkObjectId = m.nextObjectId++;
            OwnerClientId = ownerId;
            IsPlayerObject = asPlayer;
            DestroyWithScene = destroyWithScene;
            IsSpawned = everSpawned = true;
            m.spawned[NetworkObjectId] = this;
            if (asPlayer && m.clients.TryGetValue(ownerId, out var c)) c.PlayerObject = this;
            var all = Behaviours();
            foreach (var b in all) if (b.gameObject.activeInHierarchy) b.Prepare();
            foreach (var b in all)
            {
                if (!b.gameObject.activeInHierarchy)
                {
                    Debug.LogWarning(b.gameObject.name + " is disabled! Netcode for GameObjects does not support spawning disabled NetworkBehaviours! The " + b.GetType().Name + " component was skipped during spawn!");
                    continue;
                }
                try { b.OnNetworkSpawn(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) { Debug.LogError("Object is not spawned!"); return; }
            var m = NetworkManager;
            if (m == null || !m.IsServer) throw new NotServerException("Only server can despawn objects");
            DespawnInternal();
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// Despawning also stays local: the object leaves the manager's tables and its behaviours
        /// get OnNetworkDespawn, but no client is told to drop it, as Netcode for GameObjects would
        /// do.
        /// </summary>
        internal void DespawnInternal()
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            var m = owner;
            if (m != null)
            {
                m.spawned.Remove(NetworkObjectId);
                if (IsPlayerObject && m.clients.TryGetValue(OwnerClientId, out var c) && c.PlayerObject == this) c.PlayerObject = null;
            }
            foreach (var b in Behaviours())
            {
                try { b.OnNetworkDespawn(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// The ownership callbacks run only on this peer's behaviours, and no ownership message is
        /// sent, whereas Netcode for GameObjects informs the clients that see the object so that
        /// their IsOwner and callbacks follow.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            var m = NetworkManager;
            if (m == null || !m.IsServer) throw new NotServerException("Only the server can change ownership");
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            ulong before = OwnerClientId;
            if (before == newOwnerClientId) return;
            bool wasMine = IsOwner;
            OwnerClientId = newOwnerClientId;
            foreach (var b in Behaviours())
            {
                try
                {
                    if (wasMine && !IsOwner) b.OnLostOwnership();
                    if (!wasMine && IsOwner) b.OnGainedOwnership();
                    b.OnOwnershipChanged(before, newOwnerClientId);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);

        // A copy of a spawned object (Instantiate copies every field) starts unspawned.
        private void Awake()
        {
            if (IsSpawned && (owner == null || !owner.spawned.TryGetValue(NetworkObjectId, out var o) || o != this))
            {
                IsSpawned = everSpawned = IsPlayerObject = IsSceneObject = false;
                owner = null; NetworkObjectId = 0; OwnerClientId = 0;
            }
        }

        private void OnDestroy() => DespawnInternal();
    }

    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        public delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams parameters);

        public enum __RpcExecStage { None = 0, Send = 1, Execute = 2 }

        /// <summary>Set by the generated handlers around a call; an [Rpc] method here is a plain call either way.</summary>
        public __RpcExecStage __rpc_exec_stage = __RpcExecStage.None;

        /// <summary>One entry of the RPC table: what a real wire would dispatch to. Nothing in this process calls it.</summary>
        internal struct RpcEntry { public RpcReceiveHandler Handler; public string Name; public RpcInvokePermission Permission; }
        [NonSerialized] internal Dictionary<uint, RpcEntry> rpcTable;
        [NonSerialized] int rpcTableOf;
        [NonSerialized] NetworkObject networkObject;

        /// <summary>The NetworkObject on this GameObject or the nearest parent.</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                if (networkObject != null && networkObject.gameObject == gameObject) return networkObject;
                networkObject = null;
                for (var t = transform; t != null && networkObject == null; t = t.parent) networkObject = t.GetComponent<NetworkObject>();
                return networkObject;
            }
        }
        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsLocalPlayer => NetworkObject != null && NetworkObject.IsLocalPlayer;
        public bool IsOwnedByServer => NetworkObject != null && NetworkObject.IsOwnedByServer;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public RpcTarget RpcTarget => RpcTarget.Shared;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }
        protected internal virtual void OnOwnershipChanged(ulong previous, ulong current) { }
        public virtual void OnDestroy() { }

        protected virtual void __initializeRpcs() { }

        protected void __registerRpc(uint hash, RpcReceiveHandler handler, string rpcMethodName, RpcInvokePermission permission = RpcInvokePermission.Everyone)
            => (rpcTable ??= new Dictionary<uint, RpcEntry>())[hash] = new RpcEntry { Handler = handler, Name = rpcMethodName, Permission = permission };

        protected virtual string __getTypeName() => nameof(NetworkBehaviour);

        /// <summary>Before the first spawn: fill the RPC table; at each spawn, bind the network variables to this behaviour.</summary>
        internal void Prepare()
        {
            // Each instance fills its own table once (a copy made by Instantiate gets a new one).
            if (rpcTable == null || rpcTableOf != GetInstanceID()) { rpcTable = new Dictionary<uint, RpcEntry>(); rpcTableOf = GetInstanceID(); __initializeRpcs(); }
            for (var t = GetType(); t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType) || !(f.GetValue(this) is NetworkVariableBase v)) continue;
                    // A variable shared with another behaviour (a shallow copy) gets its own here.
                    if (v.behaviour != null && v.behaviour != this) { v = v.Fresh(); f.SetValue(this, v); }
                    v.Initialize(this);
                    v.Name = f.Name;
                }
        }
    }
}
