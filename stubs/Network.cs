// Stand-in for the game's (Valheim's) network: the session, its peers and routed RPCs. The game
// cannot be had here; these classes keep the game's names, in the global namespace as in its own
// assembly.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        // UIDs are random per process, as the game's are.
        ZRoutedRpc.instance = new ZRoutedRpc(new System.Random().Next(1, int.MaxValue));
    }

    public bool IsServer() { return true; }

    public List<ZNetPeer> GetPeers() { return m_peers; }

    public ZNetPeer GetServerPeer() { return null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() { instance = this; }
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

public class ZRpc
{
    private readonly ISocket m_socket;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() { return m_socket; }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    private readonly long m_id;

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
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        if (targetPeerID == m_id) HandleRoutedRPC(m_id, methodName, data);
    }

    private void HandleRoutedRPC(long sender, string methodName, byte[] data)
    {
        Action<long, ZPackage> function;
        if (m_functions.TryGetValue(methodName, out function)) function(sender, new ZPackage(data));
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
