// Stand-in for Unity.Netcode's RPC attribute and parameters (Rpc, SendTo, RpcInvokePermission, RpcParams,
// RpcTarget). In this one-process stand-in an [Rpc] method is a plain call, so targets only describe.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum SendTo { Owner, NotOwner, Server, NotServer, ClientsAndHost, Me, NotMe, Everyone, Authority, NotAuthority, SpecifiedInParams }
    public enum RpcInvokePermission { Server, Owner, Everyone }
    public enum RpcDelivery { Reliable, Unreliable }
    public enum RpcTargetUse { Temp, Persistent }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class RpcAttribute : Attribute
    {
        public SendTo Target;
        public RpcDelivery Delivery = RpcDelivery.Reliable;
        public bool RequireOwnership;
        public RpcInvokePermission InvokePermission = RpcInvokePermission.Everyone;
        public bool DeferLocal;
        public bool AllowTargetOverride;
        public RpcAttribute(SendTo target) { Target = target; }
    }

    /// <summary>Who an RPC goes to: a kind (Everyone, Server...) or a list of client ids.</summary>
    public partial class BaseRpcTarget
    {
        public readonly SendTo Kind;
        public readonly IReadOnlyList<ulong> Ids;
        public readonly bool Excluding;
        internal BaseRpcTarget(SendTo kind, IReadOnlyList<ulong> ids = null, bool excluding = false) { Kind = kind; Ids = ids ?? new ulong[0]; Excluding = excluding; }
    }

    public partial class RpcTarget
    {
        internal static readonly RpcTarget Shared = new RpcTarget();
        public BaseRpcTarget Everyone { get; } = new BaseRpcTarget(SendTo.Everyone);
        public BaseRpcTarget Owner { get; } = new BaseRpcTarget(SendTo.Owner);
        public BaseRpcTarget NotOwner { get; } = new BaseRpcTarget(SendTo.NotOwner);
        public BaseRpcTarget Server { get; } = new BaseRpcTarget(SendTo.Server);
        public BaseRpcTarget NotServer { get; } = new BaseRpcTarget(SendTo.NotServer);
        public BaseRpcTarget ClientsAndHost { get; } = new BaseRpcTarget(SendTo.ClientsAndHost);
        public BaseRpcTarget Me { get; } = new BaseRpcTarget(SendTo.Me);
        public BaseRpcTarget NotMe { get; } = new BaseRpcTarget(SendTo.NotMe);
        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new BaseRpcTarget(SendTo.SpecifiedInParams, new[] { clientId });
        public BaseRpcTarget Not(ulong excludedClientId, RpcTargetUse use) => new BaseRpcTarget(SendTo.SpecifiedInParams, new[] { excludedClientId }, true);
        public BaseRpcTarget Group(IEnumerable<ulong> clientIds, RpcTargetUse use) => new BaseRpcTarget(SendTo.SpecifiedInParams, new List<ulong>(clientIds));
        public BaseRpcTarget Not(IEnumerable<ulong> excludedClientIds, RpcTargetUse use) => new BaseRpcTarget(SendTo.SpecifiedInParams, new List<ulong>(excludedClientIds), true);
    }

    public struct RpcSendParams
    {
        public BaseRpcTarget Target;
        public static implicit operator RpcSendParams(BaseRpcTarget target) => new RpcSendParams { Target = target };
    }

    public struct RpcReceiveParams { public ulong SenderClientId; }

    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;
        public static implicit operator RpcParams(RpcSendParams send) => new RpcParams { Send = send };
        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams { Send = new RpcSendParams { Target = target } };
        public static implicit operator RpcParams(RpcReceiveParams receive) => new RpcParams { Receive = receive };
    }

    /// <summary>What the generated handlers receive with a call.</summary>
    public struct __RpcParams
    {
        public RpcParams Ext;
    }
}
