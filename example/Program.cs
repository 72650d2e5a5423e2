// The example host: a short console program that does the mod loader's and the game's part for the
// plugin, as a server or as a player, on the stand-ins in stubs/.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using GenerallyLit;
using UnityEngine;

const string Usage =
    "usage: example server|client [--port N] [--config DIR] [--seconds N] [--time S]";
// About 60 frames a second, in a step that float adds up exactly, so three frames stay under the
// game's 0.05 s send timer, as three sixtieths of a second do on paper.
const float FrameSeconds = 1f / 64f;

string role = args.Length > 0 ? args[0] : "";
if (role != "server" && role != "client")
{
    Console.Error.WriteLine(Usage);
    return 2;
}
bool isServer = role == "server";
int port = 24560;
string configDir = Path.Combine("config", role);
double seconds = 30;
double worldTime = 600;
for (int i = 1; i < args.Length; i += 2)
{
    string value = i + 1 < args.Length ? args[i + 1] : null;
    switch (value == null ? "" : args[i])
    {
        case "--port": port = int.Parse(value); break;
        case "--config": configDir = value; break;
        case "--seconds": seconds = double.Parse(value); break;
        case "--time": worldTime = double.Parse(value); break;
        default:
            Console.Error.WriteLine(Usage);
            return 2;
    }
}

// The mod loader: the settings folder, then the plugin on its own object.
Paths.ConfigPath = Directory.CreateDirectory(configDir).FullName;
GameObject loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();

// The game loads its item table, then wakes the world's environment with its clock running.
ObjectDB table = new GameObject("ObjectDB prefab").AddComponent<ObjectDB>();
foreach ((string name, int maxStack, float weight) in new[] { ("Wood", 50, 2f), ("Arrow", 100, 0.1f), ("Sword", 1, 1.5f) })
{
    GameObject item = new GameObject(name);
    ItemDrop.ItemData.SharedData shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
    shared.m_maxStackSize = maxStack;
    shared.m_weight = weight;
    table.m_items.Add(item);
}
GameObject game = new GameObject("_GameMain");
game.AddComponent<ObjectDB>().CopyOtherDB(table);
EnvMan.m_worldTime = worldTime;
game.AddComponent<EnvMan>();

// The network: a server listens, a player joins it and sends its objects to it.
ZNet net = new ZNet(isServer);
ZDOMan zdoMan = new ZDOMan();
if (isServer)
{
    net.Listen(port);
}
else
{
    net.Connect(port);
    foreach (ZNetPeer peer in net.GetPeers())
        zdoMan.m_peers.Add(new ZDOPeer { m_peer = peer });
}

// The frames, each one a fixed step of world time, kept to real time.
Stopwatch clock = Stopwatch.StartNew();
for (int frame = 1; frame * FrameSeconds <= seconds; frame++)
{
    loader.SendMessage("Update");
    net.Update();
    zdoMan.SendZDOToPeers2(FrameSeconds);
    EnvMan.m_worldTime += FrameSeconds;
    TimeSpan wait = TimeSpan.FromSeconds(frame * FrameSeconds) - clock.Elapsed;
    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
}

// What the plugin made of the world, then leave the server and exit.
foreach (GameObject item in ObjectDB.instance.m_items)
{
    ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
    Console.WriteLine($"{item.name}: max stack {shared.m_maxStackSize}, weight {shared.m_weight}");
}
Console.WriteLine($"Time of day: {EnvMan.instance.GetDayFraction():F3}");
foreach (ZDOPeer peer in zdoMan.m_peers)
    Console.WriteLine($"Updates sent to the server: {peer.m_sends} ({peer.m_sends / clock.Elapsed.TotalSeconds:F1} a second)");
net.Shutdown();
loader.SendMessage("OnDestroy");
return 0;
