// Stand-in for the game's networking (global namespace): ZNet, ZRoutedRpc, ZPackage and the stable string hash. A client and
// its server talk over one TCP connection on loopback; each message is the sender, the target, the name's stable hash and
// the package's bytes. Both ends poll the connection once a frame. The game's own protocol and servers are not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same in every process, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZNetPeer
{
    public long m_uid;
    internal TcpClient m_socket;
    internal readonly List<byte> m_received = new List<byte>();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    bool m_isServer;
    long m_uid;
    TcpListener m_listener;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    ZNetPeer m_server;

    void Awake()
    {
        instance = this;
        m_uid = new System.Random().NextInt64(1, long.MaxValue);
    }

    /// <summary>Stand-in only: starts the session as its server (listening on loopback when a port is given) or as a client of one.</summary>
    public static ZNet StartSession(bool server, string host = null, int port = 0)
    {
        var net = new GameObject("_NetworkManager").AddComponent<ZNet>();
        net.m_isServer = server;
        ZRoutedRpc.instance = new ZRoutedRpc(net);
        if (server && port > 0)
        {
            net.m_listener = new TcpListener(IPAddress.Loopback, port);
            net.m_listener.Start();
        }
        else if (!server)
        {
            net.m_server = new ZNetPeer { m_socket = new TcpClient() };
            net.m_server.m_socket.Connect(host, port);
            net.SendUid(net.m_server);
            net.m_peers.Add(net.m_server);
        }
        return net;
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    /// <summary>
    /// Gives the local Time.timeAsDouble in this stub; the game's ZNet returns the network time
    /// that the server keeps and sends to its clients.
    /// </summary>
    public double GetTimeSeconds() => Time.timeAsDouble;
    /// <summary>The server's peer once it has told its id; null on the server itself.</summary>
    public ZNetPeer GetServerPeer() => m_server != null && m_server.m_uid != 0 ? m_server : null;

    void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            var peer = new ZNetPeer { m_socket = m_listener.AcceptTcpClient() };
            SendUid(peer);
            m_peers.Add(peer);
        }
        foreach (var peer in m_peers.ToArray()) Poll(peer);
    }

    void OnDestroy()
    {
        foreach (var peer in m_peers) peer.m_socket.Close();
        m_listener?.Stop();
        if (instance == this) { instance = null; ZRoutedRpc.instance = null; }
    }

    void SendUid(ZNetPeer peer) => Send(peer, BitConverter.GetBytes(m_uid));

    static void Send(ZNetPeer peer, byte[] payload)
    {
        try
        {
            var stream = peer.m_socket.GetStream();
            stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            stream.Write(payload, 0, payload.Length);
        }
        catch (Exception e) when (e is IOException || e is InvalidOperationException) { }
    }

    void Poll(ZNetPeer peer)
    {
        var socket = peer.m_socket;
        try
        {
            if (socket.Client.Poll(0, SelectMode.SelectRead) && socket.Available == 0) throw new IOException("closed");
            var buffer = new byte[socket.Available];
            socket.GetStream().ReadExactly(buffer);
            peer.m_received.AddRange(buffer);
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
        {
            m_peers.Remove(peer);
            if (peer == m_server) m_server = null;
            return;
        }
        while (peer.m_received.Count >= 4)
        {
            int length = BitConverter.ToInt32(peer.m_received.GetRange(0, 4).ToArray(), 0);
            if (peer.m_received.Count < 4 + length) break;
            var payload = peer.m_received.GetRange(4, length).ToArray();
            peer.m_received.RemoveRange(0, 4 + length);
            if (peer.m_uid == 0) peer.m_uid = BitConverter.ToInt64(payload, 0);
            else Receive(new ZPackage(payload));
        }
    }

    /// <summary>Delivers a routed call here when it targets this peer, or passes it towards its target.</summary>
    internal void Route(long sender, long target, int hash, byte[] args)
    {
        if (target == m_uid || (target == ZRoutedRpc.Everybody && m_isServer))
            ZRoutedRpc.instance?.HandleRoutedRPC(sender, hash, new ZPackage(args));
        if (target == m_uid) return;
        var message = new ZPackage();
        message.Write(sender);
        message.Write(target);
        message.Write(hash);
        message.Write(args);
        foreach (var peer in m_peers)
            if (peer.m_uid != sender && (m_server == peer || target == ZRoutedRpc.Everybody || peer.m_uid == target))
                Send(peer, message.GetArray());
    }

    void Receive(ZPackage message)
    {
        long sender = message.ReadLong(), target = message.ReadLong();
        int hash = message.ReadInt();
        Route(sender, target, hash, message.ReadByteArray());
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;

    readonly ZNet m_net;
    readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    internal ZRoutedRpc(ZNet net) { m_net = net; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f)
        => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)Read(args, typeof(T)));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (var p in parameters)
        {
            switch (p)
            {
                case ZPackage pkg: args.Write(pkg); break;
                case int i: args.Write(i); break;
                case long l: args.Write(l); break;
                // The game's routed calls also carry other types, such as strings, floats and
                // bools; this stub throws for those.
                default: throw new ArgumentException("The stand-in sends ZPackage, int and long arguments only.");
            }
        }
        m_net.Route(m_net.GetUID(), targetPeerID, methodName.GetStableHashCode(), args.GetArray());
    }

    /// <summary>A call for a name with no handler here is dropped, as the game drops it.</summary>
    internal void HandleRoutedRPC(long sender, int hash, ZPackage args)
    {
        if (m_functions.TryGetValue(hash, out var f)) f(sender, args);
    }

    static object Read(ZPackage args, Type type)
        => type == typeof(ZPackage) ? args.ReadPackage() : type == typeof(int) ? args.ReadInt() : (object)args.ReadLong();

    delegate void RoutedMethod(long sender, ZPackage args);
}
