/*
 * Exposes a Photon Fusion networked object's spawn, per-tick update, state-authority changes and
 * RPC traffic as plain C# events, so other code can react by subscribing instead of deriving from
 * NetworkBehaviour. Messages travel as a one-byte ID plus a byte payload, and each RPC only raises
 * its matching event on the peers that receive it. Fixed-capacity networked arrays carry the
 * replicated values.
 */
using System;
using System.Reflection;
using Fusion;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RaldaVio.Network.Bridge
{
    [Obfuscation(Exclude = true)]
    public class NetworkBridge : NetworkBehaviour, IStateAuthorityChanged
    {
        /// <summary>
        /// Raised when Fusion calls Spawned; handlers attached afterwards miss it.
        /// </summary>
        public event Action OnSpawned;
        public event Action OnNetworkTick;
        public event Action<bool> OnStateAuthorityChanged;
        public event Action<byte, byte[]> OnMessageToAll;
        public event Action<byte, byte[]> OnMessageToProxies;
        public event Action<byte, byte[]> OnMessageToController;
        
        public override void Spawned()
        {
            OnSpawned?.Invoke();
        }

        /// <summary>
        /// Any peer may send this, and every peer, including the sender, raises OnMessageToAll.
        /// </summary>
        [Rpc(RpcSources.All, RpcTargets.All)]
        public void RPC_SendMessageToAll(byte messageID, byte[] message, RpcInfo info = default)
        {
            OnMessageToAll?.Invoke(messageID, message);
        }
        
        /// <summary>
        /// Runs only on proxy peers, so the state authority never raises OnMessageToProxies.
        /// </summary>
        [Rpc(RpcSources.All, RpcTargets.Proxies)]
        public void RPC_SendMessageToProxies(byte messageID, byte[] message, RpcInfo info = default)
        {
            OnMessageToProxies?.Invoke(messageID, message);
        }
        
        /// <summary>
        /// Runs only on the state-authority peer.
        /// </summary>
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_SendMessageToController(byte messageID, byte[] message, RpcInfo info = default)
        {
            OnMessageToController?.Invoke(messageID, message);
        }

        public void StateAuthorityChanged()
        {
            // Passes true after this peer gains state authority, false after it loses it.
            OnStateAuthorityChanged?.Invoke(Object.HasStateAuthority);
        }

        public override void FixedUpdateNetwork()
        {
            // Fires on every Fusion simulation tick, not every rendered frame.
            OnNetworkTick?.Invoke();
        }

        /// <summary>
        /// Replicated buffers whose sizes are fixed by Capacity.
        /// </summary>
        [Networked, Capacity(512)]
        public NetworkArray<byte> SyncByteArray { get; }
        [Networked, Capacity(8)]
        public NetworkArray<int> SyncIntArray { get; }
        [Networked, Capacity(8)]
        public NetworkArray<float> SyncFloatArray { get; }
        [Networked, Capacity(8)]
        public NetworkArray<Vector2> SyncVector2Array { get; }
        [Networked, Capacity(8)]
        public NetworkArray<Vector3> SyncVector3Array { get; }
        [Networked, Capacity(8)]
        public NetworkArray<Vector4> SyncVector4Array { get; }
        /// <summary>
        /// Four strings, each limited to 16 characters by NetworkString&lt;_16&gt;.
        /// </summary>
        [Networked, Capacity(4)]
        public NetworkArray<NetworkString<_16>> SyncStringArray { get; }
    }
}
