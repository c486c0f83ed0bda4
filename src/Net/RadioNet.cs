using System;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net {
    // The record radio as the room hears it right now: tune-in (`carrier`), where it stands,
    // transport (`state` plus the clock), and whose it is (`controller`).
    // Two values count as equal when their `version` matches.
    public struct RadioNet : INetworkSerializable, IEquatable<RadioNet> {
        public ulong carrier;
        public byte place;
        public Vector3 position;
        public float yaw;
        public ulong controller;
        public int track;
        public float songPosition;
        public byte state;
        public byte station;
        public bool recordsOn;
        /// <summary>
        /// Equality rests on this alone, so it must change with every edit to any other field.
        /// </summary>
        public int version;

        /// <summary>
        /// Reads and writes share this order; both ends must list fields identically.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
            s.SerializeValue(ref carrier);
            s.SerializeValue(ref place);
            s.SerializeValue(ref position);
            s.SerializeValue(ref yaw);
            s.SerializeValue(ref controller);
            s.SerializeValue(ref track);
            s.SerializeValue(ref songPosition);
            s.SerializeValue(ref state);
            s.SerializeValue(ref station);
            s.SerializeValue(ref recordsOn);
            s.SerializeValue(ref version);
        }

        /// <summary>
        /// Values that differ in every other field still compare equal here.
        /// </summary>
        public bool Equals(RadioNet o) => version == o.version;
    }
}
