using System;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Net
{
    /// <summary>
    /// What is sent about a rider's Yuki: whether it is there, its position, yaw, pose and run speed.
    /// </summary>
    public struct YukiNet : INetworkSerializable, IEquatable<YukiNet>
    {
        public bool present;
        public Vector3 position;
        public float yaw;
        public byte pose;
        public float speed;

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            // The order of these calls is the wire layout, so writing and reading always agree.
            // Inserting or moving a field changes what every peer expects.
            s.SerializeValue(ref present);

            s.SerializeValue(ref position);
            s.SerializeValue(ref yaw);

            s.SerializeValue(ref pose);
            s.SerializeValue(ref speed);
        }

        /// <summary>
        /// Floats are compared exactly, so any change in position, yaw or speed counts as a
        /// difference.
        /// </summary>
        public bool Equals(YukiNet o) => present == o.present && position == o.position
            && yaw == o.yaw && pose == o.pose && speed == o.speed;
    }
}
