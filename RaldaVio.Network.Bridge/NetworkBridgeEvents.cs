/*
 * Relays a networked object's lifecycle and tick callbacks, plus four byte-array message RPCs, to
 * plain C# events, so other code can react by subscribing instead of subclassing. Spawned,
 * Despawned, FixedUpdateNetwork, Render and StateAuthorityChanged each raise their event directly.
 * Each RPC method plays two roles. When InvokeRpc is set, it is delivering a received message and
 * only raises the matching OnMessage event. Otherwise it is the sending call: it checks stage and
 * authority, packs the payload into a simulation message for the runner, and may raise the event
 * locally when the caller is itself a target. Subscribers get the raw bytes and decode them
 * themselves.
 */
using System;
using System.Reflection;
using Fusion;

namespace RaldaVio.Network.Bridge
{
    [Obfuscation(Exclude = true)]
    [NetworkBehaviourWeaved(0)]
    public class NetworkBridgeEvents : NetworkBehaviour, IStateAuthorityChanged, IPublicFacingInterface
    {
        public event Action OnSpawned;

        public event Action<NetworkRunner, bool> OnDespawned;

        public event Action OnFixedUpdateNetwork;

        public event Action OnRender;

        public event Action<bool> OnStateAuthorityChanged;

        /// <summary>
        /// Raised on receivers of RPC_SendMessageToAll and also on the sender.
        /// </summary>
        public event Action<byte[]> OnMessageToAll;

        /// <summary>
        /// The sender raises this itself only when its local authority mask has bit 4.
        /// </summary>
        public event Action<byte[]> OnMessageToProxies;

        /// <summary>
        /// When the caller's mask has bit 1, the message never crosses the network and only the
        /// local event fires.
        /// </summary>
        public event Action<byte[]> OnMessageToController;

        /// <summary>
        /// Raised for the player named in RPC_SendMessageToPlayer, including the caller when that
        /// player is itself.
        /// </summary>
        public event Action<byte[]> OnMessageToPlayer;

        public override void Spawned()
        {
            OnSpawned?.Invoke();
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            // hasState is passed through unchanged from the runtime callback.
            OnDespawned?.Invoke(runner, hasState);
        }

        [Rpc(RpcSources.All, RpcTargets.All)]
        public unsafe void RPC_SendMessageToAll(byte[] message, RpcInfo info = default)
        {
            // Receiving path. The flag is cleared before the event, so a handler that sends
            // another RPC from this object takes the sending path instead of being treated as a
            // delivery.
            if (InvokeRpc)
            {
                InvokeRpc = false;
                OnMessageToAll?.Invoke(message);

                return;
            }
            // Throws if the behaviour is not initialized, instead of going on to use Runner or
            // Object.
            NetworkBehaviourUtils.ThrowIfBehaviourNotInitialized(this);
            // Nothing is sent or raised while ticks are resimulated, so replaying a tick does not
            // send the message again.
            if (Runner.Stage == SimulationStages.Resimulate)
                return;

            int localAuthorityMask;
            // If the local peer holds none of the authorities in mask 7, the runtime is notified
            // and nothing is sent or raised.
            if ((localAuthorityMask = Object.GetLocalAuthorityMask() & 7) == 0)
                NetworkBehaviourUtils.NotifyLocalSimulationNotAllowedToSendRpc("System.Void RaldaVio.Network.Bridge.NetworkBridgeEvents::RPC_SendMessageToAll(System.Byte[],Fusion.RpcInfo)", Object, 7);
            else
            {
                int rpcByteCount = 8;
                // The payload is a 4-byte length plus the message, rounded up to a multiple of 4,
                // on top of the 8-byte header. A 10-byte message gives (10 + 7) & -4 = 16, so 24
                // in total; an empty one gives 12. A null message throws on Length.
                rpcByteCount += (message.Length + 4 + 3 & -4);
                // An oversized payload is reported and dropped, and the local event below is
                // skipped as well.
                if (!SimulationMessage.CanAllocateUserPayload(rpcByteCount))
                {
                    NetworkBehaviourUtils.NotifyRpcPayloadSizeExceeded("System.Void RaldaVio.Network.Bridge.NetworkBridgeEvents::RPC_SendMessageToAll(System.Byte[],Fusion.RpcInfo)", rpcByteCount);
                    return;
                }
                // With no connections the allocation and send are skipped, but the local event
                // below still fires.
                if (Runner.HasAnyActiveConnections())
                {
                    SimulationMessage* simulationMessagePtr = SimulationMessage.Allocate(Runner.Simulation, rpcByteCount);
                    // The header goes at the start of the payload, the length at byte 8 and the
                    // message at byte 12, matching the size computed above.
                    byte* pData = (byte*)simulationMessagePtr + 28;
                    *(RpcHeader*)pData = RpcHeader.Create(Object.Id, ObjectIndex, 1);
                    int offset = 8;
                    *(int*)(pData + offset) = message.Length;
                    int dataOffset = offset + 4;
                    // offset ends at the aligned end of the data, equal to rpcByteCount: 8 + 4 + 8 =
                    // 20 for a 5-byte message.
                    offset = (Native.CopyFromArray(pData + dataOffset, message) + 3 & -4) + dataOffset;
                    // Stored as the byte offset times 8, so a 24-byte payload is recorded as 192.
                    simulationMessagePtr->Offset = offset * 8;
                    Runner.SendRpc(simulationMessagePtr);
                }
                // The sender also raises OnMessageToAll, so a message to all reaches the caller
                // too.
                if ((localAuthorityMask & 7) != 0)
                {
                    info = RpcInfo.FromLocal(Runner, RpcChannel.Reliable, RpcHostMode.SourceIsServer);
                    OnMessageToAll?.Invoke(message);
                }
            }
        }

        [Rpc(RpcSources.All, RpcTargets.Proxies)]
        public unsafe void RPC_SendMessageToProxies(byte[] message, RpcInfo info = default)
        {
            if (InvokeRpc)
            {
                InvokeRpc = false;
                OnMessageToProxies?.Invoke(message);

                return;
            }
            NetworkBehaviourUtils.ThrowIfBehaviourNotInitialized(this);
            if (Runner.Stage == SimulationStages.Resimulate)
                return;

            int localAuthorityMask;
            if ((localAuthorityMask = Object.GetLocalAuthorityMask() & 7) == 0)
                NetworkBehaviourUtils.NotifyLocalSimulationNotAllowedToSendRpc("System.Void RaldaVio.Network.Bridge.NetworkBridgeEvents::RPC_SendMessageToProxies(System.Byte[],Fusion.RpcInfo)", Object, 7);
            else
            {
                int rpcByteCount = 8;
                rpcByteCount += (message.Length + 4 + 3 & -4);
                if (!SimulationMessage.CanAllocateUserPayload(rpcByteCount))
                {
                    NetworkBehaviourUtils.NotifyRpcPayloadSizeExceeded("System.Void RaldaVio.Network.Bridge.NetworkBridgeEvents::RPC_SendMessageToProxies(System.Byte[],Fusion.RpcInfo)", rpcByteCount);
                    return;
                }
                if (Runner.HasAnyActiveConnections())
                {
                    SimulationMessage* simulationMessagePtr = SimulationMessage.Allocate(Runner.Simulation, rpcByteCount);
                    // Same layout as RPC_SendMessageToAll; only the third RpcHeader.Create
                    // argument differs, and each of the four methods passes its own value.
                    byte* pData = (byte*)simulationMessagePtr + 28;
                    *(RpcHeader*)pData = RpcHeader.Create(Object.Id, ObjectIndex, 2);
                    int offset = 8;
                    *(int*)(pData + offset) = message.Length;
                    int dataOffset = offset + 4;
                    offset = (Native.CopyFromArray(pData + dataOffset, message) + 3 & -4) + dataOffset;
                    simulationMessagePtr->Offset = offset * 8;
                    Runner.SendRpc(simulationMessagePtr);
                }
                // A sender whose mask lacks bit 4 still sends but does not raise
                // OnMessageToProxies itself.
                if ((localAuthorityMask & 4) != 0)
                {
                    info = RpcInfo.FromLocal(Runner, RpcChannel.Reliable, RpcHostMode.SourceIsServer);
                    OnMessageToProxies?.Invoke(message);
                }
            }
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public unsafe void RPC_SendMessageToController(byte[] message, RpcInfo info = default)
        {
            if (InvokeRpc)
            {
                InvokeRpc = false;
                OnMessageToController?.Invoke(message);

                return;
            }
            NetworkBehaviourUtils.ThrowIfBehaviourNotInitialized(this);
            if (Runner.Stage == SimulationStages.Resimulate)
                return;

            int localAuthorityMask;
            if ((localAuthorityMask = Object.GetLocalAuthorityMask() & 7) == 0)
                NetworkBehaviourUtils.NotifyLocalSimulationNotAllowedToSendRpc("System.Void RaldaVio.Network.Bridge.NetworkBridgeEvents::RPC_SendMessageToController(System.Byte[],Fusion.RpcInfo)", Object, 7);
            else
            {
                int rpcByteCount = 8;
                // A caller with bit 1 is itself the target, so packing and sending are skipped
                // entirely. Any other caller sends and then skips the local event.
                if ((localAuthorityMask & 1) != 1)
                {
                    rpcByteCount += (message.Length + 4 + 3 & -4);
                    if (!SimulationMessage.CanAllocateUserPayload(rpcByteCount))
                    {
                        NetworkBehaviourUtils.NotifyRpcPayloadSizeExceeded("System.Void RaldaVio.Network.Bridge.NetworkBridgeEvents::RPC_SendMessageToController(System.Byte[],Fusion.RpcInfo)", rpcByteCount);
                        return;
                    }
                    if (Runner.HasAnyActiveConnections())
                    {
                        SimulationMessage* simulationMessagePtr = SimulationMessage.Allocate(Runner.Simulation, rpcByteCount);
                        byte* pData = (byte*)simulationMessagePtr + 28;
                        *(RpcHeader*)pData = RpcHeader.Create(Object.Id, ObjectIndex, 3);
                        int offset = 8;
                        *(int*)(pData + offset) = message.Length;
                        int dataOffset = offset + 4;
                        offset = (Native.CopyFromArray(pData + dataOffset, message) + 3 & -4) + dataOffset;
                        simulationMessagePtr->Offset = offset * 8;
                        Runner.SendRpc(simulationMessagePtr);
                    }
                }
                // Only a bit-1 caller raises the event here, so a sender that is not the target
                // never sees its own message.
                if ((localAuthorityMask & 1) != 0)
                {
                    info = RpcInfo.FromLocal(Runner, RpcChannel.Reliable, RpcHostMode.SourceIsServer);
                    OnMessageToController?.Invoke(message);
                }
            }
        }

        [Rpc(RpcSources.All, RpcTargets.All)]
        public unsafe void RPC_SendMessageToPlayer([RpcTarget] PlayerRef player, byte[] message)
        {
            if (InvokeRpc)
            {
                InvokeRpc = false;
                OnMessageToPlayer?.Invoke(message);

                return;
            }
            NetworkBehaviourUtils.ThrowIfBehaviourNotInitialized(this);
            if (Runner.Stage == SimulationStages.Resimulate)
                return;

            int localAuthorityMask;
            // Routing depends on the target player, not on the mask. An unreachable target is
            // reported and nothing is sent. If the target is this peer, the event is raised
            // locally with no send, provided the object has any authority bit. Any other target
            // gets the message sent to it.
            switch (Runner.GetRpcTargetStatus(player))
            {
                case RpcTargetStatus.Unreachable: NetworkBehaviourUtils.NotifyRpcTargetUnreachable(player, "System.Void RaldaVio.Network.Bridge.NetworkBridgeEvents::RPC_SendMessageToPlayer(Fusion.PlayerRef,System.Byte[])"); break;
                case RpcTargetStatus.Self:
                {
                    if ((localAuthorityMask = Object.GetLocalAuthorityMask() & 7) != 0)
                    {
                        OnMessageToPlayer?.Invoke(message);
                    }

                    break;
                }
                default:
                {
                    if ((localAuthorityMask = Object.GetLocalAuthorityMask() & 7) == 0)
                        NetworkBehaviourUtils.NotifyLocalSimulationNotAllowedToSendRpc("System.Void RaldaVio.Network.Bridge.NetworkBridgeEvents::RPC_SendMessageToPlayer(Fusion.PlayerRef,System.Byte[])", Object, 7);
                    else
                    {
                        // Unlike the other three methods, this path allocates without checking
                        // HasAnyActiveConnections and never raises the event locally.
                        int rpcByteCount = 8;
                        rpcByteCount += (message.Length + 4 + 3 & -4);
                        if (!SimulationMessage.CanAllocateUserPayload(rpcByteCount))
                            NetworkBehaviourUtils.NotifyRpcPayloadSizeExceeded("System.Void RaldaVio.Network.Bridge.NetworkBridgeEvents::RPC_SendMessageToPlayer(Fusion.PlayerRef,System.Byte[])", rpcByteCount);
                        else
                        {
                            SimulationMessage* simulationMessagePtr = SimulationMessage.Allocate(Runner.Simulation, rpcByteCount);
                            byte* pData = (byte*)simulationMessagePtr + 28;
                            *(RpcHeader*)pData = RpcHeader.Create(Object.Id, ObjectIndex, 4);
                            int offset = 8;
                            *(int*)(pData + offset) = message.Length;
                            int dataOffset = offset + 4;
                            offset = (Native.CopyFromArray(pData + dataOffset, message) + 3 & -4) + dataOffset;
                            simulationMessagePtr->Offset = offset * 8;
                            // SetTarget limits delivery to the one player, so other peers do not
                            // raise OnMessageToPlayer.
                            simulationMessagePtr->SetTarget(player);
                            Runner.SendRpc(simulationMessagePtr);
                        }
                    }

                    break;
                }
            }
        }

        public void StateAuthorityChanged()
        {
            // Passes whether this peer holds state authority after the change, so subscribers need
            // not query Object themselves.
            OnStateAuthorityChanged?.Invoke(Object.HasStateAuthority);
        }

        public override void FixedUpdateNetwork()
        {
            // Raised on every simulated tick, resimulated ones included, unlike the RPCs, which
            // return early during resimulation.
            OnFixedUpdateNetwork?.Invoke();
        }

        public override void Render()
        {
            OnRender?.Invoke();
        }
    }
}
