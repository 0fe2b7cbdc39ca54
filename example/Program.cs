// The start: plays the host's part on the stand-ins in stubs/. Two peers in one process share a
// NetworkBridgeData4, then a NetworkBridge is spawned on the first; last, a lift moves an avatar.
using System;
using System.Text;
using Fusion;
using RaldaVio.Avatar.Holders.Handlers;
using RaldaVio.Network.Bridge;
using RootMotion.FinalIK;
using UnityEngine;

// runnerA is player 1 and runnerB player 2; Connect adds each to the other's peer list, which both
// RPC delivery and state copying walk.
var runnerA = new NetworkRunner(1);
var runnerB = new NetworkRunner(2);
runnerA.Connect(runnerB);
var a = Peer("A", runnerA);
var b = Peer("B", runnerB);
// Only A's copy has state authority, so A's Tick runs FixedUpdateNetwork, copies A's arrays into
// B's copy and renders, while B's Tick only renders.
runnerA.Tick();
runnerB.Tick();

// The tests expect four ints here, giving 10, 20, 30, 40 in A's copy alone.
for (int i = 0; i < a.IntCount; i++)
    a.IntArray.Set(i, (i + 1) * 10);
// B still holds zeros until this Tick copies A's state across.
runnerA.Tick();
Console.WriteLine($"B: IntArray [{string.Join(", ", b.IntArray.ToArray())}]");

var hello = Encoding.UTF8.GetBytes("hello");
a.RPC_SendMessageToAll(hello);
b.RPC_SendMessageToProxies(hello);
b.RPC_SendMessageToController(hello);
a.RPC_SendMessageToPlayer(runnerB.LocalPlayer, hello);
// Player 9 is on neither runner, so this send ends as a warning on standard error.
a.RPC_SendMessageToPlayer(new PlayerRef(9), hello);
// Every copy switches to player 2 before any listener is told, so B prints True and A prints
// False.
b.Object.RequestStateAuthority();
runnerA.Despawn(a.Object);
runnerB.Despawn(b.Object);

var bridgeObject = new GameObject();
var bridgeNetworkObject = bridgeObject.AddComponent<NetworkObject>();
var bridge = bridgeObject.AddComponent<NetworkBridge>();
bridge.OnSpawned += () => Console.WriteLine("NetworkBridge: OnSpawned");
bridge.OnMessageToAll += (id, message) => Console.WriteLine($"NetworkBridge: OnMessageToAll {id} \"{Encoding.UTF8.GetString(message)}\"");
// Spawned on runnerA only; runnerB holds nothing with id 2, so no state copying or RPC delivery
// reaches B.
runnerA.Spawn(bridgeNetworkObject, new NetworkId(2), runnerA.LocalPlayer);
bridge.RPC_SendMessageToAll(7, hello);
bridge.SyncStringArray.Set(0, "a string longer than sixteen characters");
// Per the tests, the lengths are 512, 8, 8, 8, 8, 8 and 4, and string entries keep 16 characters,
// so entry 0 prints "a string longer ".
Console.WriteLine($"NetworkBridge: array lengths {bridge.SyncByteArray.Length}, {bridge.SyncIntArray.Length}, {bridge.SyncFloatArray.Length}, " +
    $"{bridge.SyncVector2Array.Length}, {bridge.SyncVector3Array.Length}, {bridge.SyncVector4Array.Length}, {bridge.SyncStringArray.Length}; " +
    $"string entry \"{bridge.SyncStringArray[0]}\"");

var avatar = new GameObject();
var solver = avatar.AddComponent<VRIK>().solver;
// Traced through the solver as the VRIK test expects: (0,0,0) + (0,0,2) − (1,0,2) = (−1,0,0), a
// quarter turn about y gives (0,0,1), and adding the pivot gives (1,0,3).
avatar.AddComponent<VRIKHandler>().VRIKAddPlatformMotion(new Vector3(0, 0, 2), new Quaternion(0, 0.7071068f, 0, 0.7071068f), new Vector3(1, 0, 2));
var rotation = solver.rotation;
Console.WriteLine($"Avatar: solver position {solver.position}, rotation ({rotation.x}, {rotation.y}, {rotation.z}, {rotation.w})");

// Both peers use id 1 with player 1 as state authority, so the runners treat the two bridges as
// copies of one object.
static NetworkBridgeData4 Peer(string name, NetworkRunner runner)
{
    var gameObject = new GameObject();
    var networkObject = gameObject.AddComponent<NetworkObject>();
    var bridge = gameObject.AddComponent<NetworkBridgeData4>();
    void Print(string text) => Console.WriteLine($"{name}: {text}");
    bridge.OnSpawned += () => Print("OnSpawned");
    bridge.OnDespawned += (r, hasState) => Print($"OnDespawned(hasState: {hasState})");
    bridge.OnFixedUpdateNetwork += () => Print("OnFixedUpdateNetwork");
    bridge.OnRender += () => Print("OnRender");
    bridge.OnStateAuthorityChanged += hasAuthority => Print($"OnStateAuthorityChanged({hasAuthority})");
    bridge.OnMessageToAll += message => Print($"OnMessageToAll \"{Encoding.UTF8.GetString(message)}\"");
    bridge.OnMessageToProxies += message => Print($"OnMessageToProxies \"{Encoding.UTF8.GetString(message)}\"");
    bridge.OnMessageToController += message => Print($"OnMessageToController \"{Encoding.UTF8.GetString(message)}\"");
    bridge.OnMessageToPlayer += message => Print($"OnMessageToPlayer \"{Encoding.UTF8.GetString(message)}\"");
    runner.Spawn(networkObject, new NetworkId(1), new PlayerRef(1));
    return bridge;
}
