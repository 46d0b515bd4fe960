// Stand-in for the game's routed RPCs, chat, console, player and game state. Chat goes from the
// sender through ZRoutedRpc: a client sends to the server, the server relays to the other peers
// and handles messages meant for everybody itself; "Say" targets the speaker's object, "ChatMessage"
// (shout) targets none and carries a position.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Action<long, ZPackage>> functions = new Dictionary<int, Action<long, ZPackage>>();
    private readonly bool server;
    private long next;

    public sealed class RoutedRPCData
    {
        public long m_msgID, m_senderPeerID, m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        internal void Serialize(ZPackage package)
        {
            package.Write(m_msgID); package.Write(m_senderPeerID); package.Write(m_targetPeerID);
            package.Write(m_targetZDO); package.Write(m_methodHash); package.Write(m_parameters);
        }

        internal static RoutedRPCData Deserialize(ZPackage package) => new RoutedRPCData
        {
            m_msgID = package.ReadLong(), m_senderPeerID = package.ReadLong(), m_targetPeerID = package.ReadLong(),
            m_targetZDO = package.ReadZDOID(), m_methodHash = package.ReadInt(), m_parameters = package.ReadPackage()
        };
    }

    internal ZRoutedRpc(bool server) { this.server = server; }

    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register("RoutedRPC", (rpc, package) =>
    {
        RoutedRPCData data = RoutedRPCData.Deserialize(package.ReadPackage());
        if (server) RouteRPC(data); else HandleRoutedRPC(data);
    });

    public void Register(string name, Action<long, ZPackage> handler) => functions[name.GetStableHashCode()] = handler;

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = ZNet.GetUID() + ++next, m_senderPeerID = ZNet.GetUID(), m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode()
        };
        foreach (object parameter in parameters) ZRpc.WriteParameter(data.m_parameters, parameter);
        RouteRPC(data);
    }

    /// <summary>Sends a message on towards its target; messages for everybody or for this peer are handled here too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RouteRPC(RoutedRPCData data)
    {
        var package = new ZPackage();
        data.Serialize(package);
        if (server)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(p => p.IsReady() && p.m_uid != data.m_senderPeerID))
                if (data.m_targetPeerID == Everybody || data.m_targetPeerID == peer.m_uid)
                    peer.m_rpc.Invoke("RoutedRPC", package);
        }
        else if (ZNet.instance.GetServerRPC() is ZRpc rpc && rpc.IsConnected())
            rpc.Invoke("RoutedRPC", package);
        if (data.m_targetPeerID == Everybody || data.m_targetPeerID == ZNet.GetUID()) HandleRoutedRPC(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (functions.TryGetValue(data.m_methodHash, out Action<long, ZPackage> handler))
            handler(data.m_senderPeerID, new ZPackage(data.m_parameters.GetArray()));
    }
}

public static class Talker
{
    public enum Type { Whisper = 0, Normal = 1, Shout = 2, Ping = 3 }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public delegate void SendChatMessageRPCHandler(long targetPeerID, string filteredText);
    internal readonly List<string> Lines = new List<string>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance.Register("Say", (sender, package) =>
        {
            var type = (Talker.Type)package.ReadInt();
            var user = new UserInfo();
            user.Deserialize(ref package);
            string text = package.ReadString();
            OnNewChatMessage(sender, Vector3.zero, type, user, text);
        });
        ZRoutedRpc.instance.Register("ChatMessage", (sender, package) =>
        {
            Vector3 position = package.ReadVector3();
            var type = (Talker.Type)package.ReadInt();
            var user = new UserInfo();
            user.Deserialize(ref package);
            OnNewChatMessage(sender, position, type, user, package.ReadString());
        });
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The local player says or shouts: say goes to the player's object, shout to everybody with a position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        CheckPermissionsAndSendChatMessageRPCsAsync((target, filtered) =>
        {
            if (type == Talker.Type.Shout)
                ZRoutedRpc.instance.InvokeRoutedRPC(target, ZDOID.None, "ChatMessage", player.transform.position, (int)type, UserInfo.GetLocalUser(), filtered);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(target, player.m_zdo.m_uid, "Say", (int)type, UserInfo.GetLocalUser(), filtered);
        }, text);
    }

    /// <summary>Checks that chat is allowed, then hands the cleaned text to the sender for everybody.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckPermissionsAndSendChatMessageRPCsAsync(SendChatMessageRPCHandler sendRPC, string text)
    {
        string filtered = new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (filtered.Length > 0) sendRPC(ZRoutedRpc.Everybody, filtered);
    }

    /// <summary>
    /// Unlike the game's chat, which also shows the message in the world above the speaker, this
    /// only records and prints a line. The position and sender id are ignored, and an empty or
    /// blank name is shown as "Server".
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewChatMessage(long senderID, Vector3 pos, Talker.Type type, UserInfo sender, string text)
    {
        string who = string.IsNullOrWhiteSpace(sender?.Name) ? "Server" : sender.Name;
        AddString((type == Talker.Type.Shout ? "[Shout] " : "[Say] ") + who + ": " + text);
    }

    /// <summary>
    /// The game shows chat lines in its chat window. Here each line is kept in Lines and printed to
    /// standard output, split on newlines and prefixed with "[chat] ".
    /// </summary>
    public void AddString(string text)
    {
        Lines.Add(text);
        foreach (string line in text.Split('\n')) Console.WriteLine("[chat] " + line);
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    internal static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public static Terminal instance;

    public sealed class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public sealed class ConsoleCommand
    {
        public readonly string Command, Description;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[command] = this;
        }

        internal void Run(ConsoleEventArgs args) => action(args);
    }

    private void Awake() => instance = this;

    /// <summary>
    /// The game's terminal adds the text to its console window. Here it is only printed to standard
    /// output, one "[console] " line per newline-separated part.
    /// </summary>
    public void AddString(string text)
    {
        foreach (string line in text.Split('\n')) Console.WriteLine("[console] " + line);
    }

    /// <summary>Runs a typed line: the first word names the command.</summary>
    internal void TryRunCommand(string line)
    {
        string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0], out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
            return;
        }
        try { command.Run(new ConsoleEventArgs { Args = args, FullLine = line, Context = this }); }
        catch (Exception error) { AddString("Command failed: " + error.Message); }
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    internal string playerName = "";
    internal ZDO m_zdo;
    internal bool teleporting;

    public string GetPlayerName() => playerName;
    public bool IsTeleporting() => teleporting;

    private void Awake() => m_localPlayer = this;

    private void Update() => m_zdo?.SetPosition(transform.position);

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    internal static bool paused;
    internal bool shuttingDown;

    public static bool IsPaused() => paused;
    public bool IsShuttingDown() => shuttingDown;

    private void Awake() => instance = this;
}

public static class ZInput
{
    /// <summary>
    /// The game reads real input. Here a key counts as pressed only if its name is in
    /// Engine.Pressed, and logUsage is ignored.
    /// </summary>
    public static bool GetKeyDown(KeyCode key, bool logUsage = true) => Engine.Pressed.Contains(key.ToString());
    public static bool GetButtonDown(string name) => Engine.Pressed.Contains(name);
}
