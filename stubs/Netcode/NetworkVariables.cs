// Stand-in for Unity.Netcode's NetworkVariable<T> and NetworkList<T>: they keep their values, check the
// write permission once spawned, and raise their change events (on an equal value, nothing happens).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    [Serializable]
    public abstract partial class NetworkVariableBase : IDisposable
    {
        public static NetworkVariableReadPermission DefaultReadPerm = NetworkVariableReadPermission.Everyone;
        public static NetworkVariableWritePermission DefaultWritePerm = NetworkVariableWritePermission.Server;

        public NetworkVariableReadPermission ReadPerm;
        public NetworkVariableWritePermission WritePerm;
        [NonSerialized] internal NetworkBehaviour behaviour;
        bool dirty;

        public string Name { get; internal set; }

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        { ReadPerm = readPerm; WritePerm = writePerm; }

        public void Initialize(NetworkBehaviour networkBehaviour) => behaviour = networkBehaviour;
        public NetworkBehaviour GetBehaviour() => behaviour;

        public bool CanClientRead(ulong clientId) => ReadPerm == NetworkVariableReadPermission.Everyone || behaviour == null
            || clientId == NetworkManager.ServerClientId || clientId == behaviour.OwnerClientId;
        public bool CanClientWrite(ulong clientId) => behaviour == null || (WritePerm == NetworkVariableWritePermission.Server
            ? clientId == NetworkManager.ServerClientId : clientId == behaviour.OwnerClientId);

        /// <summary>Before the behaviour spawns anyone may write; after, the server or the owner as the permission says.</summary>
        internal bool MayWrite()
        {
            if (behaviour == null || !behaviour.IsSpawned) return true;
            var m = behaviour.NetworkManager;
            if (m == null) return true;
            bool ok = WritePerm == NetworkVariableWritePermission.Server ? m.IsServer : behaviour.OwnerClientId == m.LocalClientId;
            if (!ok) Debug.LogError("[" + behaviour.GetType().Name + "][" + Name + "] Write permissions (" + WritePerm + ") for this client instance is not allowed!");
            return ok;
        }

        public virtual void SetDirty(bool isDirty) => dirty = isDirty;
        public virtual bool IsDirty() => dirty;
        public virtual void ResetDirty() => dirty = false;
        public virtual void Dispose() { }

        /// <summary>A new one as first made (no listeners), for a behaviour that shares this one through a shallow copy.</summary>
        internal abstract NetworkVariableBase Fresh();
    }

    [Serializable]
    public partial class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        [NonSerialized] public OnValueChangedDelegate OnValueChanged;
        T m_InternalValue;
        readonly T initial;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm) { m_InternalValue = initial = value; }

        public virtual T Value
        {
            get => m_InternalValue;
            set
            {
                if (!MayWrite()) return;
                if (EqualityComparer<T>.Default.Equals(m_InternalValue, value)) return;
                T previous = m_InternalValue;
                m_InternalValue = value;
                SetDirty(true);
                OnValueChanged?.Invoke(previous, value);
            }
        }

        internal override NetworkVariableBase Fresh() => new NetworkVariable<T>(initial, ReadPerm, WritePerm);
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType : byte { Add, Insert, Remove, RemoveAt, Value, Clear, Full }
        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public partial class NetworkList<T> : NetworkVariableBase, IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;
        readonly List<T> list = new List<T>();

        public NetworkList(IEnumerable<T> values = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm) { if (values != null) list.AddRange(values); }

        public int Count => list.Count;
        public int LastModifiedTick => 0;

        void Changed(NetworkListEvent<T> e) { SetDirty(true); OnListChanged?.Invoke(e); }

        public void Add(T item)
        {
            if (!MayWrite()) return;
            list.Add(item);
            Changed(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Add, Value = item, Index = list.Count - 1 });
        }

        public void Insert(int index, T item)
        {
            if (!MayWrite()) return;
            list.Insert(index, item);
            Changed(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Insert, Value = item, Index = index });
        }

        public bool Remove(T item)
        {
            if (!MayWrite()) return false;
            int index = list.IndexOf(item);
            if (index < 0) return false;
            list.RemoveAt(index);
            Changed(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Remove, Value = item, Index = index });
            return true;
        }

        public void RemoveAt(int index)
        {
            if (!MayWrite()) return;
            T item = list[index];
            list.RemoveAt(index);
            Changed(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.RemoveAt, Value = item, Index = index });
        }

        public void Clear()
        {
            if (!MayWrite()) return;
            list.Clear();
            Changed(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Clear });
        }

        public bool Contains(T item) => list.Contains(item);
        public int IndexOf(T item) => list.IndexOf(item);

        public T this[int index]
        {
            get => list[index];
            set
            {
                if (!MayWrite()) return;
                T previous = list[index];
                list[index] = value;
                Changed(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Value, Value = value, PreviousValue = previous, Index = index });
            }
        }

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < list.Count; i++) yield return list[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override NetworkVariableBase Fresh() => new NetworkList<T>(null, ReadPerm, WritePerm);
    }
}
