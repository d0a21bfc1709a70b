// Stand-in for Netcode for GameObjects' RPC attributes and parameters (Rpc, ServerRpc, ClientRpc, SendTo,
// RpcTarget, RpcParams, ServerRpcParams, ClientRpcParams). In one process acting as the host an RPC
// method simply runs its own body where it is called, so these only carry what the caller states.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{

    public enum SendTo
    {
        Owner,
        NotOwner,
        Server,
        NotServer,
        Me,
        NotMe,
        Everyone,
        ClientsAndHost,
        Authority,
        NotAuthority,
        SpecifiedInParams,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {

        public SendTo Target { get; }

        public RpcAttribute(SendTo target) { Target = target; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
        public ServerRpcAttribute() : base(SendTo.Server) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute
    {
        public ClientRpcAttribute() : base(SendTo.NotServer) { }
    }

    public enum RpcTargetUse { Temp, Persistent }

    /// <summary>Who an RPC sent with SendTo.SpecifiedInParams goes to.</summary>
    public abstract class BaseRpcTarget
    {
        internal abstract IReadOnlyList<ulong> ClientIds { get; }
    }

    sealed class ClientListRpcTarget : BaseRpcTarget
    {
        readonly ulong[] m_Ids;
        public ClientListRpcTarget(ulong[] ids) { m_Ids = ids; }
        internal override IReadOnlyList<ulong> ClientIds => m_Ids;
    }

    /// <summary>Builds RPC targets; reached through NetworkBehaviour.RpcTarget.</summary>
    public class RpcTarget
    {
        internal RpcTarget() { }

        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new ClientListRpcTarget(new[] { clientId });
    }

    public struct RpcSendParams
    {
        public BaseRpcTarget Target;
    }

    public struct RpcParams
    {
        public RpcSendParams Send;
        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams { Send = new RpcSendParams { Target = target } };
    }
}
