// Stand-in for the game's network session (ZNet, ZNetPeer, ZPackage, World): a server that listens
// on 127.0.0.1 and clients that connect to it, between example processes on this machine. Each
// frame on the wire is a length, the sender's uid, a kind ("hello" or an RPC name) and the bytes.
// Socket threads only queue what they read; the frame loop applies it in ZNet.Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public sealed class World
{
    public string m_name = "";
    public long m_uid;
    public bool m_menu;
}

public sealed class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream(); stream.Write(data, 0, data.Length); stream.Position = 0;
        writer = new BinaryWriter(stream); reader = new BinaryReader(stream);
    }
    /// <summary>Writes the length, then the bytes.</summary>
    public void Write(byte[] data) { writer.Write(data.Length); writer.Write(data); }
    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public int ReadInt() => reader.ReadInt32();
    public byte[] ReadByteArray(int count) => reader.ReadBytes(count);
    public byte[] GetArray() => stream.ToArray();
}

public sealed class ZNetPeer
{
    public long m_uid;
    public bool m_server;
    internal TcpClient socket;
    internal volatile bool closed;
    bool ready;
    public bool IsReady() => ready && !closed;
    internal void Ready(long uid) { m_uid = uid; ready = true; }
    internal void Send(long sender, string kind, byte[] data)
    {
        try
        {
            var body = new MemoryStream();
            using (var w = new BinaryWriter(body)) { w.Write(sender); w.Write(kind); w.Write(data.Length); w.Write(data); }
            byte[] bytes = body.ToArray();
            lock (this) { NetworkStream s = socket.GetStream(); s.Write(BitConverter.GetBytes(bytes.Length), 0, 4); s.Write(bytes, 0, bytes.Length); }
        }
        catch (Exception) { closed = true; }
    }
    internal void Close() { closed = true; socket.Close(); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
    readonly long uid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
    bool server = true;
    World world;
    TcpListener listener;
    void Awake() => instance = this;
    void OnDestroy() { Shutdown(); if (instance == this) instance = null; }

    /// <summary>Hosts the world; with a port above zero it also listens on 127.0.0.1.</summary>
    public void StartServer(World hosted, int port)
    {
        world = hosted; server = true;
        if (port <= 0) return;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() => { try { while (true) Accept(listener.AcceptTcpClient(), false); } catch (Exception) { } }) { IsBackground = true }.Start();
    }

    /// <summary>Joins the server that listens on 127.0.0.1 at that port.</summary>
    public void Connect(int port) { server = false; Accept(new TcpClient("127.0.0.1", port), true); }

    void Accept(TcpClient socket, bool toServer)
    {
        var peer = new ZNetPeer { socket = socket, m_server = toServer };
        inbox.Enqueue(() => peers.Add(peer));
        peer.Send(uid, "hello", new byte[0]);
        new Thread(() => Read(peer)) { IsBackground = true }.Start();
    }

    void Read(ZNetPeer peer)
    {
        try
        {
            var reader = new BinaryReader(peer.socket.GetStream());
            while (true)
            {
                var body = new BinaryReader(new MemoryStream(reader.ReadBytes(reader.ReadInt32())));
                long sender = body.ReadInt64(); string kind = body.ReadString(); byte[] data = body.ReadBytes(body.ReadInt32());
                if (kind == "hello") inbox.Enqueue(() => peer.Ready(sender));
                else inbox.Enqueue(() => Jotunn.Managers.NetworkManager.Instance.Receive(kind, sender, data));
            }
        }
        catch (Exception) { peer.closed = true; }
    }

    void Update()
    {
        while (inbox.TryDequeue(out Action action)) action();
        // A peer that went away is dropped.
        peers.RemoveAll(p => p.closed);
    }

    internal void Send(long target, string rpc, byte[] data) => GetPeer(target)?.Send(uid, rpc, data);
    public bool IsServer() => server;
    public long GetWorldUID() => world?.m_uid ?? 0;
    public World GetWorld() => world;
    public List<ZNetPeer> GetPeers() => peers;
    public ZNetPeer GetPeer(long peerUid) => peers.FirstOrDefault(p => p.m_uid == peerUid);
    public ZNetPeer GetServerPeer() => server ? null : peers.FirstOrDefault(p => p.m_server);
    public void Shutdown(bool save = true)
    {
        listener?.Stop(); listener = null;
        foreach (ZNetPeer peer in peers) peer.Close();
        peers.Clear();
    }
}
