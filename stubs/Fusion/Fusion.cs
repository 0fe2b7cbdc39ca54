// Stand-in for Photon Fusion's runtime and for the part its weaver plays: only what the network
// bridge calls. Not Fusion's code; NetworkRunner.cs beside it joins peers in one process.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Fusion
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NetworkedAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class CapacityAttribute : Attribute
    {
        public CapacityAttribute(int length) => Length = length;

        public int Length { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkBehaviourWeavedAttribute : Attribute
    {
        public NetworkBehaviourWeavedAttribute(int wordCount)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        /// <summary>
        /// The sources argument is dropped in this stub, unlike Fusion's RpcAttribute, which keeps
        /// it as Sources.
        /// </summary>
        public RpcAttribute(RpcSources sources, RpcTargets targets) => Targets = targets;

        public RpcTargets Targets { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class RpcTargetAttribute : Attribute
    {
    }

    [Flags]
    public enum RpcSources
    {
        StateAuthority = 1,
        InputAuthority = 2,
        Proxies = 4,
        All = 7
    }

    [Flags]
    public enum RpcTargets
    {
        StateAuthority = 1,
        InputAuthority = 2,
        Proxies = 4,
        All = 7
    }

    public enum RpcTargetStatus { Unreachable, Self, Remote }

    public enum RpcChannel { Reliable }

    public enum RpcHostMode { SourceIsServer }

    public enum SimulationStages { Forward, Resimulate }

    public interface IPublicFacingInterface
    {
    }

    public interface IStateAuthorityChanged : IPublicFacingInterface
    {
        void StateAuthorityChanged();
    }

    public record struct PlayerRef(int PlayerId);

    public record struct NetworkId(uint Raw);

    public struct RpcInfo
    {
        /// <summary>
        /// Gives an empty RpcInfo in this stub, whereas Fusion's fills in details such as the local
        /// player as the source.
        /// </summary>
        public static RpcInfo FromLocal(NetworkRunner runner, RpcChannel channel, RpcHostMode hostMode) => default;
    }

    /// <summary>The 8 bytes before an RPC's arguments: the object, its behaviour and the RPC's index.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RpcHeader
    {
        public NetworkId Object;
        public ushort Behaviour;
        public ushort Method;

        public static RpcHeader Create(NetworkId id, int behaviourIndex, int rpcIndex) =>
            new RpcHeader { Object = id, Behaviour = (ushort)behaviourIndex, Method = (ushort)rpcIndex };
    }

    /// <summary>The state of one [Networked] array: this peer's copy of its elements.</summary>
    public readonly struct NetworkArray<T>
    {
        private readonly T[] _elements;

        public NetworkArray(T[] elements) => _elements = elements;

        public int Length => _elements.Length;

        public T this[int index] => _elements[index];

        public void Set(int index, T value) => _elements[index] = value;

        public T[] ToArray() => (T[])_elements.Clone();
    }

    public struct _16
    {
    }

    /// <summary>A string of at most as many characters as TSize names (_16: 16).</summary>
    public struct NetworkString<TSize> where TSize : struct
    {
        private static readonly int Capacity = int.Parse(typeof(TSize).Name.Substring(1));
        private readonly string _value;

        private NetworkString(string value) =>
            _value = value.Length > Capacity ? value.Substring(0, Capacity) : value;

        public static implicit operator NetworkString<TSize>(string value) => new NetworkString<TSize>(value);

        public static implicit operator string(NetworkString<TSize> value) => value._value ?? "";

        public override string ToString() => this;
    }

    public class Simulation
    {
    }

    /// <summary>An outgoing message in unmanaged memory: this 28-byte head, then the RPC.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 28)]
    public unsafe struct SimulationMessage
    {
        public const int MaxUserPayload = 512;

        /// <summary>The end of the RPC, in bits.</summary>
        public int Offset;
        internal bool HasTarget;
        internal PlayerRef Target;

        public static bool CanAllocateUserPayload(int bytes) => bytes <= MaxUserPayload;

        public static SimulationMessage* Allocate(Simulation simulation, int bytes) =>
            (SimulationMessage*)NativeMemory.AllocZeroed((nuint)(sizeof(SimulationMessage) + bytes));

        public void SetTarget(PlayerRef player)
        {
            HasTarget = true;
            Target = player;
        }
    }

    public static unsafe class Native
    {
        public static int CopyFromArray(void* destination, byte[] source)
        {
            Marshal.Copy(source, 0, (IntPtr)destination, source.Length);
            return source.Length;
        }
    }

    public static class NetworkBehaviourUtils
    {
        public static void ThrowIfBehaviourNotInitialized(NetworkBehaviour behaviour)
        {
            if (behaviour.Object == null)
                throw new InvalidOperationException($"{behaviour.GetType().Name} is not spawned.");
        }

        public static void NotifyLocalSimulationNotAllowedToSendRpc(string method, NetworkObject obj, int targets) =>
            Console.Error.WriteLine($"Warning: this peer may not send {method} on object {obj.Id}.");

        public static void NotifyRpcPayloadSizeExceeded(string method, int size) =>
            Console.Error.WriteLine($"Warning: {method} needs {size} bytes, over the {SimulationMessage.MaxUserPayload}-byte payload limit; not sent.");

        public static void NotifyRpcTargetUnreachable(PlayerRef player, string method) =>
            Console.Error.WriteLine($"Warning: {player} is not in the session; {method} not sent.");

        public static void InitializeNetworkArray<T>(NetworkArray<T> array, T[] source, string name)
        {
            for (int i = 0; source != null && i < Math.Min(source.Length, array.Length); i++)
                array.Set(i, source[i]);
        }

        public static void CopyFromNetworkArray<T>(NetworkArray<T> array, ref T[] target) => target = array.ToArray();
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>True while the runner delivers an incoming RPC.</summary>
        public bool InvokeRpc;

        public NetworkRunner Runner { get; internal set; }

        public NetworkObject Object { get; internal set; }

        public int ObjectIndex { get; internal set; }

        public virtual void Spawned()
        {
        }

        public virtual void Despawned(NetworkRunner runner, bool hasState)
        {
        }

        public virtual void FixedUpdateNetwork()
        {
        }

        public virtual void Render()
        {
        }

        public virtual void CopyBackingFieldsToState(bool firstTime)
        {
        }

        public virtual void CopyStateToBackingFields()
        {
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        internal NetworkRunner Runner;
        /// <summary>The elements of every [Networked] array of this object's behaviours, in order.</summary>
        internal readonly List<Array> State = new List<Array>();

        public NetworkId Id { get; internal set; }

        public PlayerRef StateAuthority { get; internal set; }

        public bool HasStateAuthority => StateAuthority == Runner.LocalPlayer;

        /// <summary>
        /// The mask here never includes InputAuthority, while Fusion's also sets that flag on the
        /// peer with input authority.
        /// </summary>
        public int GetLocalAuthorityMask() => HasStateAuthority ? (int)RpcTargets.StateAuthority : (int)RpcTargets.Proxies;

        /// <summary>
        /// Hands authority over at once on every copy and calls the listeners straight away, unlike
        /// Fusion, where this is a request that the session grants later.
        /// </summary>
        public void RequestStateAuthority()
        {
            foreach (var copy in Runner.CopiesOf(Id))
                copy.StateAuthority = Runner.LocalPlayer;
            foreach (var copy in Runner.CopiesOf(Id))
                foreach (var listener in copy.gameObject.GetComponents<IStateAuthorityChanged>())
                    listener.StateAuthorityChanged();
        }
    }
}
