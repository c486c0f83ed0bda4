using System;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net {
    // One hostile presence, as the host has it right now: everything a late joiner needs to draw it,
    // plus the `flinching` flag for its hit reaction.
    public struct FigureState : INetworkSerializable, IEquatable<FigureState> {
        public bool visible;
        public bool flinching;
        public bool solid;
        public Vector3 position;
        public float yaw;
        public float speed;
        public float pose;
        public float stepRate;

        /// <summary>
        /// One method both reads and writes, so this order is the wire layout; both ends must agree
        /// on it.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
            s.SerializeValue(ref visible);
            s.SerializeValue(ref flinching);
            s.SerializeValue(ref solid);
            s.SerializeValue(ref position);
            s.SerializeValue(ref yaw);
            s.SerializeValue(ref speed);
            s.SerializeValue(ref pose);
            s.SerializeValue(ref stepRate);
        }

        /// <summary>
        /// Floats compare exactly, but Unity's Vector3 == counts positions under about 1e-5 apart
        /// as equal.
        /// </summary>
        public bool Equals(FigureState o) =>
            visible == o.visible &&
            flinching == o.flinching &&
            solid == o.solid &&
            position == o.position &&
            yaw == o.yaw &&
            speed == o.speed &&
            pose == o.pose &&
            stepRate == o.stepRate;
    }
}
