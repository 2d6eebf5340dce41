// Stands in for the game's connection between two game processes: a server listens on 127.0.0.1:PORT,
// a client connects there. Each connection is a ZNetPeer whose ZRpc sends its calls over TCP as
// length-prefixed frames (the call's bytes: method and package); received frames wait in the ZRpc
// until ZNet's Update runs them on the game thread. Both ends first say hello: who they are (the peer
// is signed in from then on), where their player is (the peer's reference position) and the server's
// world, which the client takes as its own. A client tells its server again whenever its player moves.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public sealed class NetLink
{
    private const string Hello = "StandIn.Hello", RefPos = "StandIn.RefPos";
    private readonly long m_uid = new System.Random().Next(1, int.MaxValue);
    // Where this end's player is, as last told to the other end.
    private Vector3 m_refPos;
    private TcpListener m_listener;

    public static void Listen(int port)
    {
        var link = ZNet.instance.m_link = new NetLink { m_listener = new TcpListener(IPAddress.Loopback, port) };
        link.m_listener.Start();
    }

    public static void Join(int port)
    {
        ZNet net = ZNet.instance;
        net.m_isServer = false;
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        (net.m_link = new NetLink()).Add(net, client);
    }

    // On the game thread, from ZNet's Update: takes new connections, drops closed ones and tells the
    // server where this client's player has moved.
    internal void Update(ZNet net)
    {
        while (m_listener != null && m_listener.Pending()) Add(net, m_listener.AcceptTcpClient());
        net.m_peers.RemoveAll(peer => peer.m_socket is TcpSocket socket && socket.m_closed);
        ZNetPeer server = net.GetServerPeer();
        if (server == null || Player.m_localPlayer == null || Player.m_localPlayer.transform.position == m_refPos) return;
        var package = new ZPackage();
        package.Write(m_refPos = Player.m_localPlayer.transform.position);
        server.m_rpc.Invoke(RefPos, package);
    }

    private void Add(ZNet net, TcpClient client)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc() };
        var socket = new TcpSocket(client, peer.m_rpc);
        peer.m_socket = socket;
        peer.m_rpc.m_send = socket.Send;
        peer.m_rpc.Register<ZPackage>(Hello, (rpc, package) =>
        {
            peer.m_uid = package.ReadLong();
            peer.m_refPos = package.ReadVector3();
            if (net.IsServer()) return;
            World world = net.m_world;
            world.m_name = package.ReadString();
            world.m_uid = package.ReadLong();
            world.m_seed = package.ReadInt();
            world.m_worldGenVersion = package.ReadInt();
        });
        peer.m_rpc.Register<ZPackage>(RefPos, (rpc, package) => peer.m_refPos = package.ReadVector3());
        net.m_peers.Add(peer);
        var hello = new ZPackage();
        hello.Write(m_uid);
        if (Player.m_localPlayer != null) m_refPos = Player.m_localPlayer.transform.position;
        hello.Write(m_refPos);
        hello.Write(net.m_world.m_name);
        hello.Write(net.m_world.m_uid);
        hello.Write(net.m_world.m_seed);
        hello.Write(net.m_world.m_worldGenVersion);
        peer.m_rpc.Invoke(Hello, hello);
    }

    // One connection: a thread writes the queued frames, another reads frames into the ZRpc.
    private sealed class TcpSocket : ISocket
    {
        private readonly BlockingCollection<byte[]> m_outbox = new BlockingCollection<byte[]>();
        private int m_queued;
        internal volatile bool m_closed;

        internal TcpSocket(TcpClient client, ZRpc rpc)
        {
            client.NoDelay = true;
            NetworkStream stream = client.GetStream();
            new Thread(() => Write(new BinaryWriter(stream))) { IsBackground = true }.Start();
            new Thread(() => Read(new BinaryReader(stream), rpc)) { IsBackground = true }.Start();
        }

        public int GetSendQueueSize() => m_queued;

        internal void Send(byte[] data)
        {
            Interlocked.Add(ref m_queued, data.Length);
            m_outbox.Add(data);
        }

        private void Write(BinaryWriter writer)
        {
            try
            {
                foreach (byte[] data in m_outbox.GetConsumingEnumerable())
                {
                    writer.Write(data.Length);
                    writer.Write(data);
                    writer.Flush();
                    Interlocked.Add(ref m_queued, -data.Length);
                }
            }
            catch (IOException) { m_closed = true; }
        }

        private void Read(BinaryReader reader, ZRpc rpc)
        {
            try
            {
                while (true) rpc.Receive(reader.ReadBytes(reader.ReadInt32()));
            }
            catch (IOException) { m_closed = true; }
        }
    }
}
