/*
 * A NetworkBridgeData variant that replicates exactly one int and exposes it through the IntArray
 * and IntCount overrides.
 */
using System.Reflection;
using Fusion;

namespace RaldaVio.Network.Bridge
{
    [Obfuscation(Exclude = true)]
    public class NetworkBridgeData1 : NetworkBridgeData
    {
        [Networked, Capacity(1)]
        public NetworkArray<int> SyncIntArray { get; }
        
        public override NetworkArray<int> IntArray => SyncIntArray;
        public override int IntCount => 1;
    }
}
