/*
 * Installs Harmony prefixes on the game's chat and routed-RPC methods and writes say and shout
 * messages as "chat" journal entries. One static active instance receives every hook through
 * Safely, which swallows failures and reports only the first. A thread-static Send carries the
 * local player's send from SendText through the permission callback into RouteRPC, so the relay
 * entry shares the request entry's sendId. On the host, relays of other messages are recorded once
 * per session, sender and message id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimLogExporter
{
    internal sealed class ChatRecorder : IDisposable
    {
        private static readonly int SayHash = "Say".GetStableHashCode();
        private static readonly int GlobalChatHash = "ChatMessage".GetStableHashCode();
        private static ChatRecorder active;
        /// <summary>
        /// Set while one SendText call runs and restored by Sent, so RouteRPC on the same thread
        /// can tell that a relay belongs to that send.
        /// </summary>
        [ThreadStatic] private static Send sending;

        private sealed class Send
        {
            internal string Session;
            internal long Peer;
            internal int Type;
            internal readonly string Id = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Each recorder patches under its own id, so disposing an older recorder leaves a newer
        /// one's hooks installed.
        /// </summary>
        private readonly HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("com.alberel.valheimlogexporter.chat." + Guid.NewGuid().ToString("N"));
        private readonly Journal journal;
        private readonly SessionContext session;
        private readonly Action<string> warning;
        private readonly bool linkSends;
        /// <summary>
        /// Deduplication keys for host relays; order keeps their insertion order so that only the
        /// newest 512 are remembered.
        /// </summary>
        private readonly HashSet<string> routed = new HashSet<string>();
        private readonly Queue<string> order = new Queue<string>();
        private bool reported;
        internal readonly List<string> Hooks = new List<string>();
        internal string Failure { get; private set; }

        internal ChatRecorder(Journal journal, SessionContext session, Action<string> warning)
        {
            this.journal = journal;
            this.session = session;
            this.warning = warning;
            active = this;
            // Sends get an id only when this hook installs, because this hook carries the pending
            // send into the RPC callback.
            linkSends = Patch(typeof(Chat), "CheckPermissionsAndSendChatMessageRPCsAsync", "LinkPermissionCallbacks");
            Patch(typeof(Chat), "SendText", nameof(Sending), "Sent");
            Patch(typeof(Chat), "OnNewChatMessage", nameof(Received));
            Patch(typeof(ZRoutedRpc), "RouteRPC", nameof(Routed));
            Patch(typeof(ZRoutedRpc), "HandleRoutedRPC", nameof(ReceivedRoute));
        }

        /// <summary>
        /// A missing method or a failed patch is noted in Hooks and passed to warning, and the
        /// method returns false instead of throwing, so the remaining hooks still install.
        /// </summary>
        private bool Patch(Type type, string method, string handler, string finalizer = null)
        {
            try
            {
                var original = AccessTools.Method(type, method);
                if (original == null) throw new MissingMethodException(type.Name, method);
                harmony.Patch(original, prefix: new HarmonyMethod(typeof(ChatRecorder), handler),
                    finalizer: finalizer == null ? null : new HarmonyMethod(typeof(ChatRecorder), finalizer));
                Hooks.Add(type.Name + "." + method + ": installed");
                return true;
            }
            catch (Exception exception)
            {
                Hooks.Add(type.Name + "." + method + ": unavailable: " + exception.Message);
                warning("Chat recording hook unavailable: " + type.Name + "." + method + ": " + exception.Message);
            }
            return false;
        }

        internal void Reset()
        {
            // After this, a relay whose key was already seen is recorded again.
            routed.Clear();
            order.Clear();
        }

        internal static bool RecordedType(int type)
        {
            return ChatPacket.RecordedType(type);
        }

        private void Write(string source, long peer, Vector3 position, int type, UserInfo user, string text,
            object route = null, string player = null, string sendId = null)
        {
            if (!RecordedType(type)) return;
            session.Refresh();
            journal.Write("chat", session.Id, new
            {
                source,
                channel = type == (int)Talker.Type.Shout ? "shout" : "say",
                senderPeerId = peer,
                playerName = string.IsNullOrWhiteSpace(user?.Name) ? player : user.Name,
                platformUserId = user == null ? null : user.UserId.ToString(),
                worldUid = session.WorldUid,
                position = SessionContext.Position(position),
                text,
                route,
                sendId
            });
        }

        /// <summary>
        /// Does nothing when no recorder is active. Only the first exception is stored in Failure
        /// and warned about; later ones are dropped, so a faulty hook never escapes into the game's
        /// chat code.
        /// </summary>
        private static void Safely(Action<ChatRecorder> record)
        {
            var current = active;
            if (current == null) return;
            try { record(current); }
            catch (Exception exception)
            {
                if (!current.reported)
                {
                    current.reported = true;
                    current.Failure = exception.Message;
                    current.warning("Chat recording failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Moves any outer pending send into __state and clears sending, so an unrecorded or nested
        /// send is never linked to the outer one. For example, a local shout writes a local-request
        /// entry at the player's position and, when linking is on, leaves its Send in sending until
        /// Sent runs.
        /// </summary>
        private static void Sending(Talker.Type type, string text, out Send __state)
        {
            __state = sending;
            sending = null;
            if (!RecordedType((int)type) || !Player.m_localPlayer) return;
            Safely(current =>
            {
                current.session.Refresh();
                long peer = ZNet.GetUID();
                var send = current.linkSends ? new Send { Session = current.session.Id, Peer = peer, Type = (int)type } : null;
                current.Write("local-request", peer, Player.m_localPlayer.transform.position, (int)type,
                    UserInfo.GetLocalUser(), text, player: Player.m_localPlayer.GetPlayerName(), sendId: send?.Id);
                sending = send;
            });
        }

        /// <summary>
        /// As a finalizer this runs even when SendText throws, and it returns the exception
        /// unchanged.
        /// </summary>
        private static Exception Sent(Exception __exception, Send __state)
        {
            sending = __state;
            return __exception;
        }

        /// <summary>
        /// Wraps the callback given to the permission check so that sending holds this send while
        /// the callback runs, even if it runs later; the previous value is restored afterwards.
        /// </summary>
        private static void LinkPermissionCallbacks(ref Chat.SendChatMessageRPCHandler __0)
        {
            var send = sending;
            if (send == null || __0 == null) return;
            var original = __0;
            __0 = (peer, filter) =>
            {
                var save = sending;
                sending = send;
                try { original(peer, filter); }
                finally { sending = save; }
            };
        }

        private static void Received(long senderID, Vector3 pos, Talker.Type type, UserInfo sender, string text)
        {
            if (!RecordedType((int)type)) return;
            // The local player's own messages are skipped here because Sending already recorded
            // them, and so is every message on a host, which RecordRoute records as it relays.
            if (ZNet.instance && (senderID == ZNet.GetUID() || ZNet.instance.IsServer())) return;
            Safely(current =>
            {
                var network = ZNet.instance;
                // Only a client receiving a nameless message from a nonzero sender checks further;
                // if that sender is the peer on the server connection, the entry is labelled a
                // server notice.
                var rpc = senderID == 0 || !string.IsNullOrWhiteSpace(sender?.Name) || !network || network.IsServer()
                    ? null : network.GetServerRPC();
                bool notice = rpc != null && network.GetPeers().Any(peer => peer.m_rpc == rpc && peer.m_uid == senderID);
                current.Write(notice ? "server-notice" : "client-received", senderID, pos, (int)type, sender, text);
            });
        }

        private static void Routed(ZRoutedRpc.RoutedRPCData __0)
        {
            RecordRoute(__0, sending);
        }

        private static void ReceivedRoute(ZRoutedRpc.RoutedRPCData __0)
        {
            // Incoming relays are never the local send, so no send is passed.
            RecordRoute(__0, null);
        }

        private static void RecordRoute(ZRoutedRpc.RoutedRPCData route, Send send)
        {
            var network = ZNet.instance;
            if (!network) return;
            bool host = network.IsServer();
            bool own = route.m_senderPeerID == ZNet.GetUID();
            bool fromSend = own && send != null && send.Peer == route.m_senderPeerID;
            // Clients record only their own linked sends; the host records every relay.
            if (!host && !fromSend) return;
            // Say must target an object and shout must target none; any other routed method is
            // ignored.
            bool say = route.m_methodHash == SayHash && !route.m_targetZDO.IsNone();
            bool shout = route.m_methodHash == GlobalChatHash && route.m_targetZDO.IsNone();
            if (!say && !shout) return;
            Safely(current =>
            {
                current.session.Refresh();
                // A send that started in an earlier session is treated as an ordinary relay.
                bool local = fromSend && send.Session == current.session.Id;
                if (!local)
                {
                    if (!host) return;
                    // For example, session abc, peer 42 and message 7 give "abc:42:7"; a second
                    // relay with that key is skipped.
                    string key = current.session.Id + ":" + route.m_senderPeerID + ":" + route.m_msgID;
                    if (!current.routed.Add(key)) return;
                    current.order.Enqueue(key);
                    if (current.order.Count > 512) current.routed.Remove(current.order.Dequeue());
                }
                var packet = ChatPacket.Read(shout, route.m_parameters);
                if (packet == null) return;
                // A channel that differs from the pending send's channel drops the link.
                local = local && send.Type == packet.type;
                // Unlinked relays are written only by the host, which skips its own named messages
                // because Sending recorded them.
                if (!local && (!host || own && !string.IsNullOrWhiteSpace(packet.user?.Name))) return;
                // Say packets carry no position, so their position comes from the target object;
                // when that object is unknown, positionKnown is false and zero is written.
                var zdo = say && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(route.m_targetZDO) : null;
                Vector3 position = zdo == null ? packet.position : zdo.GetPosition();
                string source = local ? "local-routed" : own ? "server-notice" : "server-routed";
                current.Write(source, route.m_senderPeerID, position, packet.type, packet.user, packet.text,
                    new { messageId = route.m_msgID, targetPeerId = route.m_targetPeerID, targetZdo = route.m_targetZDO.ToString(), positionKnown = shout || zdo != null }, sendId: local ? send.Id : null);
            });
        }

        public void Dispose()
        {
            harmony.UnpatchOwn();
            // Clears active only if it still points here, so a newer recorder stays registered.
            if (active == this) active = null;
            Reset();
        }
    }
}
