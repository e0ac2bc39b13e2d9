// Stand-in for the game's (Valheim's) network: the session, its peers and routed RPCs, carried
// over TCP on this machine. The game cannot be had here; these classes keep the game's names, in
// the global namespace as in its own assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // The game does its work on one main thread: console lines and received RPCs take turns.
    internal static readonly object MainThread = new object();

    private static string s_serverHost;
    private static int s_serverPort;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    /// <summary>
    /// Set before the world starts: a host listens on the port, a client joins the host there.
    /// </summary>
    public static void SetServer(int port) { s_serverHost = null; s_serverPort = port; }

    public static void SetServerHost(string host, int port) { s_serverHost = host; s_serverPort = port; }

    private void Awake()
    {
        instance = this;
        // UIDs are random per process, as the game's are.
        ZRoutedRpc.instance = new ZRoutedRpc(new System.Random().Next(1, int.MaxValue));
        if (!IsServer())
        {
            // Joining waits for the host's answer, as loading into a world does.
            var client = new TcpClient(s_serverHost, s_serverPort);
            ZNetPeer server = Hello(client);
            Background(() => Receive(client, server));
            return;
        }
        var listener = new TcpListener(IPAddress.Loopback, s_serverPort);
        listener.Start();
        Background(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Background(() => Receive(client, null));
            }
        });
    }

    public bool IsServer() { return s_serverHost == null; }

    public List<ZNetPeer> GetPeers() { return m_peers; }

    public ZNetPeer GetServerPeer() { return IsServer() ? null : m_peers.FirstOrDefault(); }

    /// <summary>
    /// The host's admin list: one entry a line of adminlist.txt in its working folder.
    /// </summary>
    public bool IsAdmin(string hostName)
    {
        return File.Exists("adminlist.txt") && File.ReadAllLines("adminlist.txt").Any(line => line.Trim() == hostName);
    }

    private static void Background(ThreadStart work) { new Thread(work) { IsBackground = true }.Start(); }

    /// <summary>
    /// The client tells its UID and player name first; the host lists it, then answers with its own.
    /// </summary>
    private ZNetPeer Hello(TcpClient client)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc(client) };
        if (!IsServer()) Tell(peer.m_rpc);
        peer.m_uid = peer.m_rpc.m_reader.ReadInt64();
        peer.m_playerName = peer.m_rpc.m_reader.ReadString();
        lock (MainThread) m_peers.Add(peer);
        if (IsServer()) Tell(peer.m_rpc);
        return peer;
    }

    private static void Tell(ZRpc rpc)
    {
        rpc.m_writer.Write(ZRoutedRpc.instance.m_id);
        rpc.m_writer.Write(Player.m_localPlayer.GetPlayerName());
        rpc.m_writer.Flush();
    }

    /// <summary>
    /// Takes a peer's routed RPCs until it leaves, and then drops it from the list.
    /// </summary>
    private void Receive(TcpClient client, ZNetPeer peer)
    {
        try
        {
            if (peer == null) peer = Hello(client);
            BinaryReader reader = peer.m_rpc.m_reader;
            while (true)
            {
                long sender = reader.ReadInt64();
                long target = reader.ReadInt64();
                string method = reader.ReadString();
                byte[] data = reader.ReadBytes(reader.ReadInt32());
                // The host knows which peer sent what it receives; a client hears it from the host.
                ZRoutedRpc.instance.Route(IsServer() ? peer.m_uid : sender, target, method, data);
            }
        }
        catch (IOException)
        {
        }
        lock (MainThread) m_peers.Remove(peer);
        client.Close();
    }
}

public class ZNetScene : MonoBehaviour
{
    private void Awake()
    {
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZRpc m_rpc;
}

public interface ISocket
{
    string GetHostName();
}

public class ZSocket : ISocket
{
    private readonly TcpClient m_client;

    public ZSocket(TcpClient client)
    {
        m_client = client;
    }

    // The remote end's address, as the host's admin list names it.
    public string GetHostName() { return ((IPEndPoint)m_client.Client.RemoteEndPoint).Address.ToString(); }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    internal readonly BinaryReader m_reader;
    internal readonly BinaryWriter m_writer;

    public ZRpc(TcpClient client)
    {
        m_socket = new ZSocket(client);
        m_reader = new BinaryReader(client.GetStream());
        m_writer = new BinaryWriter(client.GetStream());
    }

    public ISocket GetSocket() { return m_socket; }

    internal void Send(long sender, long target, string method, byte[] data)
    {
        try
        {
            m_writer.Write(sender);
            m_writer.Write(target);
            m_writer.Write(method);
            m_writer.Write(data.Length);
            m_writer.Write(data);
            m_writer.Flush();
        }
        catch (IOException)
        {
            // A peer that is leaving gets nothing more; its own receiver drops it from the list.
        }
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    internal readonly long m_id;

    public ZRoutedRpc(long id)
    {
        m_id = id;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        // Packages are the only parameter type that the plug-in sends.
        m_functions[name] = (Action<long, ZPackage>)(object)f;
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Route(m_id, targetPeerID, methodName, ((ZPackage)parameters[0]).GetArray());
    }

    /// <summary>
    /// Runs a call meant for this process. Any other goes to the host, which passes it on to its
    /// target, as the game routes them.
    /// </summary>
    internal void Route(long sender, long target, string methodName, byte[] data)
    {
        lock (ZNet.MainThread)
        {
            Action<long, ZPackage> function;
            ZNetPeer peer = target == m_id ? null : ZNet.instance.IsServer() ? ZNet.instance.GetPeers().Find(p => p.m_uid == target) : ZNet.instance.GetServerPeer();
            if (peer != null) peer.m_rpc.Send(sender, target, methodName, data);
            else if (target == m_id && m_functions.TryGetValue(methodName, out function)) function(sender, new ZPackage(data));
        }
    }
}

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

    public void Write(int data) { m_writer.Write(data); }

    public void Write(string data) { m_writer.Write(data); }

    public int ReadInt() { return m_reader.ReadInt32(); }

    public string ReadString() { return m_reader.ReadString(); }

    public byte[] GetArray() { return m_stream.ToArray(); }
}
