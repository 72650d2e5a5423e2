// Stand-in for the game's own classes: not the game, only the members that src/ patches or calls
// and what the example host needs to drive them. The network is a plain loopback TCP connection,
// the world a clock and an item table. Each method that src/ patches by name is kept from inlining
// so the patch always runs.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);

    public void Write(float data) => m_writer.Write(data);

    public int ReadInt() => m_reader.ReadInt32();

    public float ReadSingle() => m_reader.ReadSingle();

    public int GetPos() => (int)m_stream.Position;

    public int Size() => (int)m_stream.Length;

    public byte[] GetArray() => m_stream.ToArray();
}

// One connection to another game: the server on a player's side, a player on the server's.
public class ZNetPeer
{
    public readonly long m_uid;
    private readonly TcpClient m_socket;
    private readonly BinaryReader m_reader;
    private readonly BinaryWriter m_writer;

    public ZNetPeer(long uid, TcpClient socket)
    {
        m_uid = uid;
        m_socket = socket;
        m_reader = new BinaryReader(socket.GetStream());
        m_writer = new BinaryWriter(socket.GetStream());
    }

    public bool IsConnected()
    {
        // Readable with nothing to read means the other side has closed.
        Socket s = m_socket.Client;
        return s != null && !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0);
    }

    // A routed RPC on the stream: its name, then the package's length and bytes.
    public void Send(string name, byte[] data)
    {
        try
        {
            m_writer.Write(name);
            m_writer.Write(data.Length);
            m_writer.Write(data);
            m_writer.Flush();
        }
        catch (IOException)
        {
            Close();
        }
    }

    public bool TryReceive(out string name, out ZPackage package)
    {
        name = null;
        package = null;
        // A closed connection has no socket left; the pump drops it after reading what arrived.
        Socket s = m_socket.Client;
        if (s == null || s.Available == 0) return false;
        name = m_reader.ReadString();
        package = new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
        return true;
    }

    public void Close() => m_socket.Close();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;

    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<string, System.Action<long, ZPackage>> m_functions =
        new Dictionary<string, System.Action<long, ZPackage>>();

    // The game tells server and player apart here; on a plain connection both route alike.
    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    public void Register<T>(string name, System.Action<long, T> f) where T : ZPackage
    {
        m_functions[name] = (sender, package) => f(sender, (T)package);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        foreach (ZNetPeer peer in m_peers.ToArray())
            if ((targetPeerID == Everybody || targetPeerID == peer.m_uid) && peer.IsConnected())
                peer.Send(methodName, data);
    }

    internal void HandleRoutedRPC(long sender, string methodName, ZPackage package)
    {
        if (m_functions.TryGetValue(methodName, out System.Action<long, ZPackage> f))
            f(sender, package);
    }
}

public class ZNet
{
    public static ZNet instance;

    private readonly bool m_isServer;
    private readonly ZRoutedRpc m_routedRpc;
    private TcpListener m_listener;
    private long m_nextUid = 1;

    public ZNet(bool server)
    {
        instance = this;
        m_isServer = server;
        m_routedRpc = new ZRoutedRpc(server);
    }

    public bool IsServer() => m_isServer;

    // A server listens on this machine; port 0 takes a free one. Returns the port listened on.
    public int Listen(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        return ((IPEndPoint)m_listener.LocalEndpoint).Port;
    }

    // A player joins the server listening on this machine.
    public void Connect(int port)
    {
        AddPeer(new TcpClient(IPAddress.Loopback.ToString(), port));
    }

    public List<ZNetPeer> GetPeers() => m_routedRpc.m_peers;

    // The per-frame pump: joins waiting players, drops closed connections, runs arrived RPCs.
    public void Update()
    {
        while (m_listener != null && m_listener.Pending())
            RPC_PeerInfo(AddPeer(m_listener.AcceptTcpClient()));

        foreach (ZNetPeer peer in m_routedRpc.m_peers.ToArray())
        {
            while (peer.TryReceive(out string name, out ZPackage package))
                m_routedRpc.HandleRoutedRPC(peer.m_uid, name, package);
            if (!peer.IsConnected()) m_routedRpc.m_peers.Remove(peer);
        }
    }

    private ZNetPeer AddPeer(TcpClient socket)
    {
        ZNetPeer peer = new ZNetPeer(m_nextUid++, socket);
        m_routedRpc.m_peers.Add(peer);
        return peer;
    }

    // The game exchanges names and versions here; by its end the player can be reached.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZNetPeer peer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_routedRpc.m_peers) peer.Close();
        m_routedRpc.m_peers.Clear();
        m_listener?.Stop();
        m_listener = null;
    }
}

public class ZDOPeer
{
    public ZNetPeer m_peer;
    public int m_sends;
}

public class ZDOMan
{
    public List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private float m_sendTimer;

    // The game's own timer: a send to every peer on the first frame past 0.05 s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendZDOToPeers2(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer <= 0.05f) return;
        m_sendTimer = 0f;
        foreach (ZDOPeer peer in m_peers)
            SendZDOs(peer, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SendZDOs(ZDOPeer peer, bool flush)
    {
        peer.m_sends++;
        return true;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    // The game's clock, in seconds; it runs before the world's environment wakes. The host sets and
    // advances it.
    public static double m_worldTime;

    public long m_dayLengthSec = 1200;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    public float GetDayFraction()
    {
        return RescaleDayFraction((float)(m_worldTime % m_dayLengthSec / m_dayLengthSec));
    }

    // The game's own: raw [0.15, 0.85] is daylight, shown as [0.25, 0.75]; each side of the night
    // is stretched linearly onto what is left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float RescaleDayFraction(float fraction)
    {
        if (fraction < 0.15f) return fraction / 0.15f * 0.25f;
        if (fraction > 0.85f) return 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
        return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
        }
    }
}
