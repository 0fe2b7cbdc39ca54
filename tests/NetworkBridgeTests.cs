/*
 * Tests the network bridge behaviours on two stub runners joined in one process, with every spawn
 * giving A's player the state authority. Every handler appends a "peer:event" string to one shared
 * list, so most tests compare the exact order of events across both peers, skipping the two
 * Spawned entries with GetRange(2, n). xUnit makes a new instance for each test, so each test
 * starts with fresh runners and an empty list. Warnings captures what the stub's Notify helpers
 * write to standard error, so tests can count or search those lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fusion;
using RaldaVio.Network.Bridge;
using UnityEngine;
using Xunit;

public class NetworkBridgeTests
{
    private readonly NetworkRunner _runnerA = new NetworkRunner(1);
    private readonly NetworkRunner _runnerB = new NetworkRunner(2);
    private readonly List<string> _events = new List<string>();

    public NetworkBridgeTests() => _runnerA.Connect(_runnerB);

    /// <summary>A NetworkBridgeData4 on each peer, A the state authority, every event logged as "peer:event".</summary>
    private (NetworkBridgeData4 a, NetworkBridgeData4 b) Pair() => (Peer<NetworkBridgeData4>("A", _runnerA), Peer<NetworkBridgeData4>("B", _runnerB));

    /// <summary>
    /// With spawn false, Object stays null, which the not-spawned test relies on; otherwise both
    /// peers use id 1, so the runners treat the two bridges as copies of one object.
    /// </summary>
    private T Peer<T>(string name, NetworkRunner runner, bool spawn = true) where T : NetworkBridgeEvents, new()
    {
        var gameObject = new GameObject();
        var networkObject = gameObject.AddComponent<NetworkObject>();
        var bridge = gameObject.AddComponent<T>();
        bridge.OnSpawned += () => _events.Add($"{name}:Spawned");
        bridge.OnDespawned += (r, hasState) => _events.Add($"{name}:Despawned {r == runner} {hasState}");
        bridge.OnFixedUpdateNetwork += () => _events.Add($"{name}:FixedUpdateNetwork");
        bridge.OnRender += () => _events.Add($"{name}:Render");
        bridge.OnStateAuthorityChanged += has => _events.Add($"{name}:StateAuthorityChanged {has}");
        bridge.OnMessageToAll += m => _events.Add($"{name}:All {m.Length}");
        bridge.OnMessageToProxies += m => _events.Add($"{name}:Proxies {m.Length}");
        bridge.OnMessageToController += m => _events.Add($"{name}:Controller {m.Length}");
        bridge.OnMessageToPlayer += m => _events.Add($"{name}:Player {m.Length}");
        if (spawn)
            runner.Spawn(networkObject, new NetworkId(1), _runnerA.LocalPlayer);
        return bridge;
    }

    private static string Warnings(Action action)
    {
        var error = Console.Error;
        var written = new StringWriter();
        Console.SetError(written);
        // finally restores the old writer even when the action throws, so a failure cannot leave
        // standard error captured.
        try { action(); }
        finally { Console.SetError(error); }
        return written.ToString();
    }

    [Fact]
    public void LifecycleEventsAreRaisedOnEveryPeer()
    {
        var (a, b) = Pair();
        _runnerA.Tick();
        _runnerB.Tick();
        _runnerB.Despawn(b.Object);
        // A's Tick runs FixedUpdateNetwork only on its authority copy and then renders; B's Tick
        // has no authority object and only renders; Despawn passes B's own runner and hasState
        // true.
        Assert.Equal(new[] { "A:Spawned", "B:Spawned", "A:FixedUpdateNetwork", "A:Render", "B:Render", "B:Despawned True True" }, _events);
    }

    [Fact]
    public void TakingStateAuthorityTellsEveryCopy()
    {
        var (a, b) = Pair();
        b.Object.RequestStateAuthority();
        // B comes first because CopiesOf lists the calling runner's copy ahead of its peers'
        // copies.
        Assert.Equal(new[] { "B:StateAuthorityChanged True", "A:StateAuthorityChanged False" }, _events.GetRange(2, 2));
        Assert.True(b.Object.HasStateAuthority);
    }

    [Fact]
    public void MessageToAllReachesEveryPeerWithTheSameBytes()
    {
        var (a, b) = Pair();
        byte[] received = null;
        b.OnMessageToAll += m => received = m;
        a.RPC_SendMessageToAll(new byte[] { 1, 2, 3, 4, 5 });
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, received);
        Assert.Equal(new[] { "B:All 5", "A:All 5" }, _events.GetRange(2, 2));
    }

    [Fact]
    public void MessageToProxiesSkipsTheStateAuthority()
    {
        var (a, b) = Pair();
        a.RPC_SendMessageToProxies(new byte[3]);
        b.RPC_SendMessageToProxies(new byte[4]);
        // A is the state authority, not a proxy, so only B logs, both for A's send and for its
        // own.
        Assert.Equal(new[] { "B:Proxies 3", "B:Proxies 4" }, _events.GetRange(2, 2));
        Assert.Equal(4, _events.Count);
    }

    [Fact]
    public void MessageToControllerReachesOnlyTheStateAuthority()
    {
        var (a, b) = Pair();
        b.RPC_SendMessageToController(new byte[3]);
        a.RPC_SendMessageToController(new byte[4]);
        // Both sends end at A, the state authority; B logs nothing.
        Assert.Equal(new[] { "A:Controller 3", "A:Controller 4" }, _events.GetRange(2, 2));
        Assert.Equal(4, _events.Count);
    }

    [Fact]
    public void MessageToPlayerReachesThatPlayerOnly()
    {
        var (a, b) = Pair();
        a.RPC_SendMessageToPlayer(_runnerB.LocalPlayer, new byte[1]);
        b.RPC_SendMessageToPlayer(_runnerB.LocalPlayer, new byte[2]);
        var warnings = Warnings(() => a.RPC_SendMessageToPlayer(new PlayerRef(9), new byte[3]));
        Assert.Equal(new[] { "B:Player 1", "B:Player 2" }, _events.GetRange(2, 2));
        Assert.Equal(4, _events.Count);
        // The record struct PlayerRef prints as "PlayerRef { PlayerId = 9 }", which the
        // unreachable-target warning interpolates.
        Assert.Contains("PlayerId = 9", warnings);
    }

    [Fact]
    public void IntArraysReachThePeersAndSurviveARespawn()
    {
        // NetworkBridgeData1 is expected to lose the value on respawn; the other types keep it.
        SyncsAndKeeps<NetworkBridgeData1>(1, keeps: false);
        SyncsAndKeeps<NetworkBridgeData2>(2);
        SyncsAndKeeps<NetworkBridgeData4>(4);
        SyncsAndKeeps<NetworkBridgeData6>(6);
        SyncsAndKeeps<NetworkBridgeData8>(8);
        SyncsAndKeeps<NetworkBridgeData12>(12);
        SyncsAndKeeps<NetworkBridgeData16>(16);
        SyncsAndKeeps<NetworkBridgeData32>(32);
        SyncsAndKeeps<NetworkBridgeData64>(64);
    }

    private void SyncsAndKeeps<T>(int count, bool keeps = true) where T : NetworkBridgeData, new()
    {
        var a = Peer<T>("A", _runnerA);
        var b = Peer<T>("B", _runnerB);
        Assert.Equal(count, a.IntCount);
        Assert.Equal(count, b.IntArray.Length);
        a.IntArray.Set(count - 1, 42);
        // B reads 0 until A's Tick copies A's state arrays into B's copy.
        Assert.Equal(0, b.IntArray[count - 1]);
        _runnerA.Tick();
        Assert.Equal(42, b.IntArray[count - 1]);
        var networkObject = b.Object;
        // Despawn runs CopyStateToBackingFields, and Spawn hands out fresh zeroed arrays before
        // CopyBackingFieldsToState(true), so 42 survives only if the type saves and restores it
        // through its backing fields.
        _runnerB.Despawn(networkObject);
        _runnerB.Spawn(networkObject, networkObject.Id, _runnerA.LocalPlayer);
        Assert.Equal(keeps ? 42 : 0, b.IntArray[count - 1]);
    }

    [Fact]
    public void NetworkBridgeRelaysItsEventsAndSyncsItsArrays()
    {
        NetworkBridge Bridge(string name, NetworkRunner runner)
        {
            var gameObject = new GameObject();
            var networkObject = gameObject.AddComponent<NetworkObject>();
            var bridge = gameObject.AddComponent<NetworkBridge>();
            bridge.OnSpawned += () => _events.Add($"{name}:Spawned");
            bridge.OnNetworkTick += () => _events.Add($"{name}:Tick");
            bridge.OnStateAuthorityChanged += has => _events.Add($"{name}:StateAuthorityChanged {has}");
            bridge.OnMessageToAll += (id, m) => _events.Add($"{name}:All {id} {m.Length}");
            bridge.OnMessageToProxies += (id, m) => _events.Add($"{name}:Proxies {id} {m.Length}");
            bridge.OnMessageToController += (id, m) => _events.Add($"{name}:Controller {id} {m.Length}");
            runner.Spawn(networkObject, new NetworkId(2), _runnerA.LocalPlayer);
            return bridge;
        }
        var a = Bridge("A", _runnerA);
        var b = Bridge("B", _runnerB);
        // This string has 20 characters, of which B is expected to read only the first 16,
        // "0123456789abcdef", as NetworkString<_16> cuts them in the stub.
        a.SyncStringArray.Set(3, "0123456789abcdefghij");
        a.SyncVector3Array.Set(7, new Vector3 { z = 2 });
        // 511 is the last index of the 512-byte array.
        a.SyncByteArray.Set(511, 9);
        _runnerA.Tick();
        _runnerB.Tick();
        a.RPC_SendMessageToAll(1, new byte[1]);
        a.RPC_SendMessageToProxies(2, new byte[2]);
        a.RPC_SendMessageToController(3, new byte[3]);
        b.Object.RequestStateAuthority();
        // Only A logs Tick: B's runner has no state authority, so it calls FixedUpdateNetwork on
        // nothing.
        Assert.Equal(new[] { "A:Spawned", "B:Spawned", "A:Tick", "A:All 1 1", "A:Proxies 2 2", "A:Controller 3 3",
            "B:StateAuthorityChanged True", "A:StateAuthorityChanged False" }, _events);
        Assert.Equal(new[] { 512, 8, 8, 8, 8, 8, 4 }, new[] { b.SyncByteArray.Length, b.SyncIntArray.Length, b.SyncFloatArray.Length,
            b.SyncVector2Array.Length, b.SyncVector3Array.Length, b.SyncVector4Array.Length, b.SyncStringArray.Length });
        Assert.Equal("0123456789abcdef", b.SyncStringArray[3]);
        Assert.Equal(2, b.SyncVector3Array[7].z);
        Assert.Equal(9, b.SyncByteArray[511]);
    }

    [Fact]
    public void SendingFromABridgeThatIsNotSpawnedThrows()
    {
        // Never spawned, so Object is null and the stub's ThrowIfBehaviourNotInitialized throws
        // InvalidOperationException.
        var bridge = Peer<NetworkBridgeData4>("C", _runnerA, spawn: false);
        Assert.Throws<InvalidOperationException>(() => bridge.RPC_SendMessageToAll(new byte[1]));
        Assert.Throws<InvalidOperationException>(() => bridge.RPC_SendMessageToProxies(new byte[1]));
        Assert.Throws<InvalidOperationException>(() => bridge.RPC_SendMessageToController(new byte[1]));
        Assert.Throws<InvalidOperationException>(() => bridge.RPC_SendMessageToPlayer(_runnerA.LocalPlayer, new byte[1]));
    }

    [Fact]
    public void NothingIsSentOrRaisedDuringAResimulatedTick()
    {
        var (a, b) = Pair();
        _runnerA.Stage = _runnerB.Stage = SimulationStages.Resimulate;
        a.RPC_SendMessageToAll(new byte[1]);
        b.RPC_SendMessageToProxies(new byte[1]);
        b.RPC_SendMessageToController(new byte[1]);
        a.RPC_SendMessageToPlayer(_runnerB.LocalPlayer, new byte[1]);
        a.RPC_SendMessageToPlayer(_runnerA.LocalPlayer, new byte[1]);
        // Only the two Spawned entries remain: no send made in a resimulated tick is delivered or
        // raised, not even A's send to itself.
        Assert.Equal(2, _events.Count);
    }

    [Fact]
    public void AMessageOverThePayloadLimitIsNeitherSentNorRaised()
    {
        var (a, b) = Pair();
        var warnings = Warnings(() =>
        {
            // 501 is one byte over the limit: with the 8-byte RpcHeader and the 4-byte length that
            // SendRpc reads, 500 bytes fill MaxUserPayload's 512 exactly, and 501 makes 513.
            a.RPC_SendMessageToAll(new byte[501]);
            b.RPC_SendMessageToProxies(new byte[501]);
            b.RPC_SendMessageToController(new byte[501]);
            a.RPC_SendMessageToPlayer(_runnerB.LocalPlayer, new byte[501]);
        });
        Assert.Equal(2, _events.Count);
        // One warning line per refused send.
        Assert.Equal(4, warnings.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        a.RPC_SendMessageToAll(new byte[500]);
        Assert.Equal(new[] { "B:All 500", "A:All 500" }, _events.GetRange(2, 2));
    }
}
