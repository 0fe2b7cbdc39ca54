/*
 * Gives networked objects a fixed-size array of synchronized ints whose size is chosen by picking
 * a subclass. NetworkBridgeData declares IntArray and IntCount. Each sized subclass (2, 4, 6, 8,
 * 12, 16, 32 or 64 elements) overrides them to expose its own networked SyncIntArray and that
 * capacity. Code holding a NetworkBridgeData can read and write the array through IntArray and
 * bound loops with IntCount without knowing which size it has. Each subclass keeps a private int[]
 * beside the networked array and moves values between the two in its Copy overrides, calling the
 * base first so inherited state is handled before the array.
 */
using System.Reflection;
using Fusion;
using UnityEngine;

namespace RaldaVio.Network.Bridge
{
    [Obfuscation(Exclude = true)]
    [NetworkBehaviourWeaved(0)]
    public class NetworkBridgeData : NetworkBridgeEvents
    {
        /// <summary>
        /// The base returns the default NetworkArray&lt;int&gt;, so only the sized subclasses give
        /// an array backed by networked state.
        /// </summary>
        public virtual NetworkArray<int> IntArray { get; }

        /// <summary>
        /// Zero in the base class; in each subclass it equals the Capacity of SyncIntArray, so a
        /// loop from 0 to IntCount stays inside the array.
        /// </summary>
        public virtual int IntCount { get; }
    }

    [Obfuscation(Exclude = true)]
    [NetworkBehaviourWeaved(2)]
    public partial class NetworkBridgeData2 : NetworkBridgeData
    {
        /// <summary>
        /// Holds the array values outside the networked state. CopyStateToBackingFields fills it,
        /// and CopyBackingFieldsToState pushes it into SyncIntArray.
        /// </summary>
        private int[] _SyncIntArray;
        /// <summary>
        /// Capacity fixes the element count, so 0 and 1 are the only valid indexes here.
        /// </summary>
        [Networked, Capacity(2)]
        public NetworkArray<int> SyncIntArray { get; }
        /// <summary>
        /// Lets code typed as NetworkBridgeData reach this two-element array through the virtual
        /// property.
        /// </summary>
        public override NetworkArray<int> IntArray => SyncIntArray;

        /// <summary>
        /// Kept equal to Capacity(2) and the NetworkBehaviourWeaved value by hand; nothing derives
        /// one from another, so change all three together.
        /// </summary>
        public override int IntCount => 2;

        public override void CopyBackingFieldsToState(bool firstTime)
        {
            // Base state is copied first, then the backing array is written into the networked
            // array.
            base.CopyBackingFieldsToState(firstTime);
            NetworkBehaviourUtils.InitializeNetworkArray(SyncIntArray, _SyncIntArray, "SyncIntArray");
        }

        public override void CopyStateToBackingFields()
        {
            base.CopyStateToBackingFields();
            // ref lets the helper assign a new array to _SyncIntArray rather than only filling the
            // one already there.
            NetworkBehaviourUtils.CopyFromNetworkArray(SyncIntArray, ref _SyncIntArray);
        }
    }

    [Obfuscation(Exclude = true)]
    [NetworkBehaviourWeaved(4)]
    public partial class NetworkBridgeData4 : NetworkBridgeData
    {
        private int[] _SyncIntArray;
        /// <summary>
        /// Same layout as the two-element class; the weaved value, Capacity and IntCount are all 4.
        /// </summary>
        [Networked, Capacity(4)]
        public NetworkArray<int> SyncIntArray { get; }
        public override NetworkArray<int> IntArray => SyncIntArray;

        public override int IntCount => 4;

        public override void CopyBackingFieldsToState(bool firstTime)
        {
            base.CopyBackingFieldsToState(firstTime);
            NetworkBehaviourUtils.InitializeNetworkArray(SyncIntArray, _SyncIntArray, "SyncIntArray");
        }

        public override void CopyStateToBackingFields()
        {
            base.CopyStateToBackingFields();
            NetworkBehaviourUtils.CopyFromNetworkArray(SyncIntArray, ref _SyncIntArray);
        }
    }

    [Obfuscation(Exclude = true)]
    [NetworkBehaviourWeaved(6)]
    public partial class NetworkBridgeData6 : NetworkBridgeData
    {
        private int[] _SyncIntArray;
        /// <summary>
        /// Six elements; valid indexes run 0 to 5.
        /// </summary>
        [Networked, Capacity(6)]
        public NetworkArray<int> SyncIntArray { get; }
        public override NetworkArray<int> IntArray => SyncIntArray;

        public override int IntCount => 6;

        public override void CopyBackingFieldsToState(bool firstTime)
        {
            base.CopyBackingFieldsToState(firstTime);
            NetworkBehaviourUtils.InitializeNetworkArray(SyncIntArray, _SyncIntArray, "SyncIntArray");
        }

        public override void CopyStateToBackingFields()
        {
            base.CopyStateToBackingFields();
            NetworkBehaviourUtils.CopyFromNetworkArray(SyncIntArray, ref _SyncIntArray);
        }
    }

    [Obfuscation(Exclude = true)]
    [NetworkBehaviourWeaved(8)]
    public partial class NetworkBridgeData8 : NetworkBridgeData
    {
        private int[] _SyncIntArray;
        /// <summary>
        /// Eight elements, matching the weaved value 8.
        /// </summary>
        [Networked, Capacity(8)]
        public NetworkArray<int> SyncIntArray { get; }
        public override NetworkArray<int> IntArray => SyncIntArray;

        public override int IntCount => 8;

        public override void CopyBackingFieldsToState(bool firstTime)
        {
            base.CopyBackingFieldsToState(firstTime);
            NetworkBehaviourUtils.InitializeNetworkArray(SyncIntArray, _SyncIntArray, "SyncIntArray");
        }

        public override void CopyStateToBackingFields()
        {
            base.CopyStateToBackingFields();
            NetworkBehaviourUtils.CopyFromNetworkArray(SyncIntArray, ref _SyncIntArray);
        }
    }

    [Obfuscation(Exclude = true)]
    [NetworkBehaviourWeaved(12)]
    public partial class NetworkBridgeData12 : NetworkBridgeData
    {
        private int[] _SyncIntArray;
        /// <summary>
        /// Twelve elements; IntCount below must stay 12 for loops over IntArray to cover the whole
        /// array.
        /// </summary>
        [Networked, Capacity(12)]
        public NetworkArray<int> SyncIntArray { get; }
        public override NetworkArray<int> IntArray => SyncIntArray;

        public override int IntCount => 12;

        public override void CopyBackingFieldsToState(bool firstTime)
        {
            base.CopyBackingFieldsToState(firstTime);
            NetworkBehaviourUtils.InitializeNetworkArray(SyncIntArray, _SyncIntArray, "SyncIntArray");
        }

        public override void CopyStateToBackingFields()
        {
            base.CopyStateToBackingFields();
            NetworkBehaviourUtils.CopyFromNetworkArray(SyncIntArray, ref _SyncIntArray);
        }
    }

    [Obfuscation(Exclude = true)]
    [NetworkBehaviourWeaved(16)]
    public partial class NetworkBridgeData16 : NetworkBridgeData
    {
        private int[] _SyncIntArray;
        /// <summary>
        /// Sixteen elements, with the same copy steps as the smaller classes.
        /// </summary>
        [Networked, Capacity(16)]
        public NetworkArray<int> SyncIntArray { get; }
        public override NetworkArray<int> IntArray => SyncIntArray;

        public override int IntCount => 16;

        public override void CopyBackingFieldsToState(bool firstTime)
        {
            base.CopyBackingFieldsToState(firstTime);
            NetworkBehaviourUtils.InitializeNetworkArray(SyncIntArray, _SyncIntArray, "SyncIntArray");
        }

        public override void CopyStateToBackingFields()
        {
            base.CopyStateToBackingFields();
            NetworkBehaviourUtils.CopyFromNetworkArray(SyncIntArray, ref _SyncIntArray);
        }
    }

    [Obfuscation(Exclude = true)]
    [NetworkBehaviourWeaved(32)]
    public partial class NetworkBridgeData32 : NetworkBridgeData
    {
        private int[] _SyncIntArray;
        /// <summary>
        /// Thirty-two elements; all of them take networked state even when fewer are used.
        /// </summary>
        [Networked, Capacity(32)]
        public NetworkArray<int> SyncIntArray { get; }
        public override NetworkArray<int> IntArray => SyncIntArray;

        public override int IntCount => 32;

        public override void CopyBackingFieldsToState(bool firstTime)
        {
            base.CopyBackingFieldsToState(firstTime);
            NetworkBehaviourUtils.InitializeNetworkArray(SyncIntArray, _SyncIntArray, "SyncIntArray");
        }

        public override void CopyStateToBackingFields()
        {
            base.CopyStateToBackingFields();
            NetworkBehaviourUtils.CopyFromNetworkArray(SyncIntArray, ref _SyncIntArray);
        }
    }

    [Obfuscation(Exclude = true)]
    [NetworkBehaviourWeaved(64)]
    public partial class NetworkBridgeData64 : NetworkBridgeData
    {
        private int[] _SyncIntArray;
        /// <summary>
        /// The largest size here reserves 64 ints of networked state, so the smallest subclass that
        /// fits keeps state smaller.
        /// </summary>
        [Networked, Capacity(64)]
        public NetworkArray<int> SyncIntArray { get; }
        public override NetworkArray<int> IntArray => SyncIntArray;

        public override int IntCount => 64;

        public override void CopyBackingFieldsToState(bool firstTime)
        {
            base.CopyBackingFieldsToState(firstTime);
            NetworkBehaviourUtils.InitializeNetworkArray(SyncIntArray, _SyncIntArray, "SyncIntArray");
        }

        public override void CopyStateToBackingFields()
        {
            base.CopyStateToBackingFields();
            NetworkBehaviourUtils.CopyFromNetworkArray(SyncIntArray, ref _SyncIntArray);
        }
    }
}
