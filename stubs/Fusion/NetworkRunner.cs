// Stand-in for Photon Fusion's NetworkRunner: peers in one process, joined by Connect. It spawns
// and ticks objects, copies the state authority's [Networked] arrays to the other peers' copies,
// and delivers RPC messages to the peers they target. Not Fusion's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Fusion
{
    public class NetworkRunner
    {
        private readonly List<NetworkRunner> _peers = new List<NetworkRunner>();
        private readonly Dictionary<NetworkId, NetworkObject> _objects = new Dictionary<NetworkId, NetworkObject>();

        public NetworkRunner(int playerIndex) => LocalPlayer = new PlayerRef(playerIndex);

        public PlayerRef LocalPlayer { get; }

        /// <summary>Resimulate marks a resimulated tick.</summary>
        public SimulationStages Stage { get; set; }

        public Simulation Simulation { get; } = new Simulation();

        public void Connect(NetworkRunner peer)
        {
            _peers.Add(peer);
            peer._peers.Add(this);
        }

        public bool HasAnyActiveConnections() => _peers.Count > 0;

        public RpcTargetStatus GetRpcTargetStatus(PlayerRef player) =>
            player == LocalPlayer ? RpcTargetStatus.Self
            : _peers.Any(p => p.LocalPlayer == player) ? RpcTargetStatus.Remote
            : RpcTargetStatus.Unreachable;

        /// <summary>Gives each [Networked, Capacity(n)] NetworkArray property of the object's behaviours n elements of state.</summary>
        public void Spawn(NetworkObject networkObject, NetworkId id, PlayerRef stateAuthority)
        {
            networkObject.Runner = this;
            networkObject.Id = id;
            networkObject.StateAuthority = stateAuthority;
            networkObject.State.Clear();
            // Registers the object on this runner alone; Fusion replicates a spawn to every peer,
            // but here each peer must spawn its own copy with the same id.
            _objects[id] = networkObject;
            var behaviours = Behaviours(networkObject);
            for (int i = 0; i < behaviours.Length; i++)
            {
                var behaviour = behaviours[i];
                behaviour.Runner = this;
                behaviour.Object = networkObject;
                behaviour.ObjectIndex = i;
                foreach (var property in behaviour.GetType().GetProperties())
                {
                    var capacity = property.GetCustomAttribute<CapacityAttribute>();
                    if (capacity == null || !property.IsDefined(typeof(NetworkedAttribute)))
                        continue;
                    var elements = Array.CreateInstance(property.PropertyType.GetGenericArguments()[0], capacity.Length);
                    networkObject.State.Add(elements);
                    property.DeclaringType.GetField($"<{property.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
                        .SetValue(behaviour, Activator.CreateInstance(property.PropertyType, elements));
                }
                behaviour.CopyBackingFieldsToState(true);
                behaviour.Spawned();
            }
        }

        public void Despawn(NetworkObject networkObject)
        {
            _objects.Remove(networkObject.Id);
            foreach (var behaviour in Behaviours(networkObject))
            {
                behaviour.CopyStateToBackingFields();
                behaviour.Despawned(this, true);
                behaviour.Object = null;
            }
        }

        public void Tick()
        {
            foreach (var networkObject in _objects.Values.Where(o => o.HasStateAuthority).ToList())
            {
                foreach (var behaviour in Behaviours(networkObject))
                    behaviour.FixedUpdateNetwork();
                // State reaches the other copies inside this call, not over the network later as
                // in Fusion.
                foreach (var copy in CopiesOf(networkObject.Id).Where(c => c != networkObject))
                    for (int i = 0; i < networkObject.State.Count; i++)
                        Array.Copy(networkObject.State[i], copy.State[i], networkObject.State[i].Length);
            }
            foreach (var behaviour in _objects.Values.SelectMany(Behaviours).ToList())
                behaviour.Render();
        }

        /// <summary>
        /// Delivers the RPC after the message's head to each joined peer's copy of its object, where
        /// that peer is the target set on the message or, with none set, one the [Rpc] targets name.
        /// </summary>
        public unsafe void SendRpc(SimulationMessage* message)
        {
            byte* rpc = (byte*)message + sizeof(SimulationMessage);
            var header = *(RpcHeader*)rpc;
            var bytes = new byte[*(int*)(rpc + sizeof(RpcHeader))];
            Marshal.Copy((IntPtr)(rpc + sizeof(RpcHeader) + sizeof(int)), bytes, 0, bytes.Length);
            foreach (var peer in _peers)
            {
                if (!peer._objects.TryGetValue(header.Object, out var copy))
                    continue;
                var behaviour = Behaviours(copy)[header.Behaviour];
                var method = behaviour.GetType().GetMethods().Where(m => m.IsDefined(typeof(RpcAttribute)))
                    .OrderBy(m => m.MetadataToken).ElementAt(header.Method - 1);
                var targets = (int)method.GetCustomAttribute<RpcAttribute>().Targets;
                if (message->HasTarget ? message->Target != peer.LocalPlayer : (targets & copy.GetLocalAuthorityMask()) == 0)
                    continue;
                behaviour.InvokeRpc = true;
                // Only byte[] and PlayerRef parameters are rebuilt here: each byte[] gets the one
                // payload, a PlayerRef gets the receiving peer's player, and anything else gets
                // null, whereas Fusion reads every argument from the message.
                method.Invoke(behaviour, method.GetParameters()
                    .Select(p => p.ParameterType == typeof(byte[]) ? bytes : p.ParameterType == typeof(PlayerRef) ? (object)peer.LocalPlayer : null)
                    .ToArray());
            }
            NativeMemory.Free(message);
        }

        /// <summary>This peer's and the joined peers' copies of one object.</summary>
        internal IEnumerable<NetworkObject> CopiesOf(NetworkId id) =>
            _peers.Prepend(this).Select(r => r._objects.GetValueOrDefault(id)).Where(o => o != null);

        private static NetworkBehaviour[] Behaviours(NetworkObject networkObject) =>
            networkObject.gameObject.GetComponents<NetworkBehaviour>();
    }
}
