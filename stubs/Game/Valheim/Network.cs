// Stand-in for the game's network: ZNet (host, dedicated server or client; peers, admins, the
// world and its save), ZRpc over a TCP socket on loopback with named handlers, and ZNetPeer.
// A client connects, both sides exchange a hello (uid, player, user id; the server answers with
// the world's name and uid), and then the peer is ready.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>One connection: frames of (int length, bytes) sent by a writer thread and read by a reader thread.</summary>
public sealed class ZSocket : IDisposable
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
    internal readonly ConcurrentQueue<byte[]> Incoming = new ConcurrentQueue<byte[]>();
    private long queued;
    private volatile bool closed;
    internal string HostName = "";

    internal ZSocket(TcpClient client)
    {
        this.client = client;
        client.NoDelay = true;
        stream = client.GetStream();
        new Thread(Read) { IsBackground = true, Name = "ZSocket reader" }.Start();
        new Thread(Write) { IsBackground = true, Name = "ZSocket writer" }.Start();
    }

    /// <summary>The remote player's platform user id, given in its hello.</summary>
    public string GetHostName() => HostName;
    public int GetSendQueueSize() => (int)Interlocked.Read(ref queued);
    public bool IsConnected() => !closed;

    internal void Send(byte[] frame)
    {
        if (closed) throw new IOException("The connection is closed.");
        Interlocked.Add(ref queued, frame.Length);
        outgoing.Add(frame);
    }

    private void Write()
    {
        try
        {
            foreach (byte[] frame in outgoing.GetConsumingEnumerable())
            {
                stream.Write(BitConverter.GetBytes(frame.Length));
                stream.Write(frame);
                Interlocked.Add(ref queued, -frame.Length);
            }
        }
        catch (Exception) { closed = true; }
    }

    private void Read()
    {
        try
        {
            var header = new byte[4];
            while (true)
            {
                stream.ReadExactly(header);
                int length = BitConverter.ToInt32(header);
                if (length < 0 || length > 64 << 20) throw new IOException("Invalid frame length.");
                var frame = new byte[length];
                stream.ReadExactly(frame);
                Incoming.Enqueue(frame);
            }
        }
        catch (Exception) { closed = true; }
    }

    public void Dispose()
    {
        closed = true;
        outgoing.CompleteAdding();
        client.Dispose();
    }
}

public sealed class ZRpc : IDisposable
{
    private readonly ZSocket socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    internal ZRpc(ZSocket socket) { this.socket = socket; }

    public ZSocket GetSocket() => socket;
    public bool IsConnected() => socket.IsConnected();

    public void Register<T>(string name, Action<ZRpc, T> handler)
        => functions[name.GetStableHashCode()] = (rpc, package) => handler(rpc, (T)ReadParameter(typeof(T), package));

    internal void Register(string name, Action<ZRpc, ZPackage> handler) => functions[name.GetStableHashCode()] = handler;

    public void Unregister(string name) => functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        var package = new ZPackage();
        package.Write(method.GetStableHashCode());
        foreach (object parameter in parameters) WriteParameter(package, parameter);
        socket.Send(package.GetArray());
    }

    /// <summary>Runs on the main thread from ZNet.Update: dispatches every frame received so far.</summary>
    internal void Update()
    {
        while (socket.Incoming.TryDequeue(out byte[] frame))
        {
            var package = new ZPackage(frame);
            if (functions.TryGetValue(package.ReadInt(), out Action<ZRpc, ZPackage> handler))
            {
                try { handler(this, package); }
                catch (Exception error) { Debug.LogWarning("RPC handler failed: " + error.Message); }
            }
        }
    }

    internal static void WriteParameter(ZPackage package, object parameter)
    {
        switch (parameter)
        {
            case ISerializableParameter value: value.Serialize(ref package); break;
            case int value: package.Write(value); break;
            case long value: package.Write(value); break;
            case bool value: package.Write(value); break;
            case string value: package.Write(value); break;
            case Vector3 value: package.Write(value); break;
            case ZDOID value: package.Write(value); break;
            case ZPackage value: package.Write(value); break;
            case UserInfo value: value.Serialize(ref package); break;
            default: throw new ArgumentException("Unsupported RPC parameter: " + parameter?.GetType().Name);
        }
    }

    internal static object ReadParameter(Type type, ZPackage package)
    {
        if (typeof(ISerializableParameter).IsAssignableFrom(type))
        {
            var value = (ISerializableParameter)Activator.CreateInstance(type);
            value.Deserialize(ref package);
            return value;
        }
        if (type == typeof(int)) return package.ReadInt();
        if (type == typeof(long)) return package.ReadLong();
        if (type == typeof(bool)) return package.ReadBool();
        if (type == typeof(string)) return package.ReadString();
        if (type == typeof(ZPackage)) return package.ReadPackage();
        throw new ArgumentException("Unsupported RPC parameter: " + type.Name);
    }

    public void Dispose() => socket.Dispose();
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    internal bool ready;
    public bool IsReady() => ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static bool openServer;
    private static readonly long uid = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) % 100000000000L) + 1;
    public static event Action WorldSaveStarted;

    internal bool server, dedicated;
    internal World world;
    internal HashSet<string> admins = new HashSet<string>(StringComparer.Ordinal);
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    private TcpListener listener;
    private ZNetPeer serverPeer;
    private bool saving;
    private int saveFrames;
    private double saveCooldownUntil;
    internal const double SaveCooldownSeconds = 2;

    public static long GetUID() => uid;
    public static bool IsOpenServer() => openServer;
    public static World GetWorldIfIsHost() => instance && instance.server ? instance.world : null;
    public bool IsServer() => server;
    public bool IsDedicated() => dedicated;
    public World GetWorld() => world;
    public List<ZNetPeer> GetPeers() => peers;
    public ZRpc GetServerRPC() => serverPeer?.m_rpc;
    public bool IsAdmin(string hostName) => admins.Contains(hostName);
    public bool IsSaving() => saving;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        listener?.Stop();
        foreach (ZNetPeer peer in peers) peer.m_rpc.Dispose();
        if (instance == this) instance = null;
    }

    /// <summary>Listens on 127.0.0.1:port; a host doing so is an open server.</summary>
    internal void Listen(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        openServer = true;
    }

    internal void Connect(string address)
    {
        string[] parts = address.Split(':');
        var client = new TcpClient();
        try { client.Connect(parts[0], int.Parse(parts[1])); }
        catch (SocketException error)
        {
            // As the game, carry on with no server connection and so no world.
            Console.WriteLine("[console] Could not connect to " + address + ": " + error.Message);
            client.Dispose();
            return;
        }
        serverPeer = AddPeer(new ZSocket(client));
        serverPeer.m_rpc.Invoke("PeerInfo", uid, UserInfo.LocalName, UserInfo.LocalId);
    }

    private ZNetPeer AddPeer(ZSocket socket)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc(socket) };
        peer.m_rpc.Register("PeerInfo", (rpc, package) => PeerInfo(peer, package));
        ZRoutedRpc.instance.AddPeer(peer);
        peers.Add(peer);
        return peer;
    }

    /// <summary>
    /// Hello: (uid, name, detail). A client sends its player name and user id; the server answers
    /// with the world's name and uid, which the client takes as its world.
    /// </summary>
    private void PeerInfo(ZNetPeer peer, ZPackage package)
    {
        peer.m_uid = package.ReadLong();
        string name = package.ReadString(), detail = package.ReadString();
        if (server)
        {
            peer.m_playerName = name;
            peer.m_rpc.GetSocket().HostName = detail;
            peer.m_rpc.Invoke("PeerInfo", uid, world.m_name, world.m_uid.ToString());
        }
        else
        {
            peer.m_playerName = "Server";
            world = new World { m_name = name, m_uid = long.Parse(detail) };
        }
        peer.ready = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync, bool saveOtherPlayerProfiles, bool waitForNextFrame)
    {
        if (!server || saving || world == null) return;
        WorldSaveStarted?.Invoke();
        saving = true;
        SetSaving(true);
        saveFrames = 20;
    }

    /// <summary>
    /// This never shows a popup, unlike the game, which can ask the player to quit when space is
    /// low. Here exitGamePopupShown is always false, exitGamePrompt and onDecisionMade go unused,
    /// and the result is only whether more than 64 MiB are free on the drive holding the game root.
    /// </summary>
    public bool EnoughDiskSpaceAvailable(out bool exitGamePopupShown, bool exitGamePrompt = false, Action<bool> onDecisionMade = null)
    {
        exitGamePopupShown = false;
        return new DriveInfo(Path.GetFullPath(BepInEx.Paths.GameRootPath)).AvailableFreeSpace > 64L << 20;
    }

    /// <summary>The game refuses a new save for a short while after one ends.</summary>
    private bool HardSaveBlock() => Time.unscaledTimeAsDouble < saveCooldownUntil;

    private static void SetSaving(bool value) =>
        typeof(SaveSystem).GetField("s_saving", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);

    private void Update()
    {
        if (saving && --saveFrames <= 0)
        {
            try
            {
                world.WriteGeneration(SaveSystem.GetSaveNumber() + 1, ZDOMan.instance.Objects);
                Debug.Log("World saved: generation " + SaveSystem.GetSaveNumber());
            }
            catch (Exception error) { Debug.LogError("World save failed: " + error.Message); }
            saving = false;
            SetSaving(false);
            saveCooldownUntil = Time.unscaledTimeAsDouble + SaveCooldownSeconds;
        }
        while (listener != null && listener.Pending()) AddPeer(new ZSocket(listener.AcceptTcpClient()));
        foreach (ZNetPeer peer in peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected())
            {
                peers.Remove(peer);
                peer.m_rpc.Dispose();
                Debug.Log("Peer disconnected: " + peer.m_playerName);
            }
        }
    }
}
