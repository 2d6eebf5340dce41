// Stands in for the game's networking: ZNet (server/dedicated flags, peers, the world and the game
// clock, which runs with game time), ZNetPeer (with its reference position), ISocket, ZRpc (named
// calls between two ends) and ZPackage (a binary package).
// A ZRpc sends through one seam, m_send (bytes out), and takes calls in through Receive (bytes in);
// Link joins two ZRpc in-process; NetLink (NetLink.cs) fills the same seam between two processes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    internal bool m_dedicated;
    internal World m_world;
    // The game clock in seconds; the host advances it.
    internal double m_netTime;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // The connection to other game processes, when there is one.
    internal NetLink m_link;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    // A client's first peer is its server; a server has none.
    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world.m_uid;
    public string GetWorldName() => m_world.m_name;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;

    // Per frame: the clock moves on with game time, connections come and go, and each peer's incoming
    // calls run.
    private void Update()
    {
        m_netTime += Time.deltaTime;
        m_link?.Update(this);
        foreach (ZNetPeer peer in m_peers) peer.m_rpc?.Update();
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    // Where the peer's player is, as the peer last told; a server keeps the zones around it loaded.
    internal Vector3 m_refPos;
}

public interface ISocket
{
    int GetSendQueueSize();
}

public class ZRpc
{
    internal Action<byte[]> m_send;
    private readonly ConcurrentQueue<byte[]> m_inbox = new ConcurrentQueue<byte[]>();
    private readonly Dictionary<int, Action<object>> m_functions = new Dictionary<int, Action<object>>();

    public static void Link(ZRpc a, ZRpc b)
    {
        a.m_send = b.Receive;
        b.m_send = a.Receive;
    }

    internal void Receive(byte[] data)
    {
        m_inbox.Enqueue(data);
    }

    // Runs the handlers of the calls received so far, in order; a call nobody registered is dropped.
    public void Update()
    {
        while (m_inbox.TryDequeue(out byte[] data))
        {
            var package = new ZPackage(data);
            int method = package.ReadInt();
            object argument = package.ReadBool() ? new ZPackage(package.ReadByteArray()) : null;
            if (m_functions.TryGetValue(method, out Action<object> function)) function(argument);
        }
    }

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = argument => f(this, (T)argument);

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // Carries one ZPackage argument (or none), which is all the calls here pass.
    public void Invoke(string method, params object[] parameters)
    {
        var package = new ZPackage();
        package.Write(method.GetStableHashCode());
        package.Write(parameters.Length > 0);
        if (parameters.Length > 0) package.Write(((ZPackage)parameters[0]).GetArray());
        m_send?.Invoke(package.GetArray());
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    internal string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(ushort value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    internal void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }

    public void Write(byte[] value)
    {
        m_writer.Write(value.Length);
        m_writer.Write(value);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public string ReadString() => m_reader.ReadString();
    internal Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
}
