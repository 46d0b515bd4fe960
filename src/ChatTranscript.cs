/*
 * Builds a plain-text chat transcript from say and shout records in the staged local chat logs and
 * server chat logs. Duplicates are hidden by setting Mirrored rather than removed. Three passes
 * run in order over the same Message objects: send-ID matching, collapsing a say's per-recipient
 * server copies, and time-window pairing of local rows with server rows. Each pass skips rows an
 * earlier pass already marked. The remaining rows are sorted by time, grouped into the current
 * session and earlier sessions, and written one line per message, with the current session first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValheimLogExporter {
    /// <summary>Reconstructs in-game chat from both local logs and the dedicated-server tap.</summary>
    static class ChatTranscript {
        /// <summary>
        /// Local receipts are chosen by ordinal path prefix alone, with no extension check; server
        /// receipts live under a separate prefix and must also end in .jsonl.
        /// </summary>
        const string Prefix = "logs/exporter/chat";
        /// <summary>Conversation file.</summary>
        internal const string Name = "Chat.txt";
        /// <summary>
        /// A missing or non-integer value becomes 0, and the merge passes treat a world or peer of
        /// 0 as unknown and refuse to match on it.
        /// </summary>
        internal static long Number(JToken value) { return Integer(value) ?? 0L; }

        /// <summary>Chronological chat with session headers; null when there is none.</summary>
        internal static string Write(string staging, IEnumerable<FileReceipt> receipts,
                string session, long world, JObject serverSession, Func<bool> cancel, Action<string> issue,
                out bool includesEarlierChat) {
            // Local files are read first into rows and server files into server; MergeMirrors
            // later relies on these two lists staying separate.
            includesEarlierChat = false;
            List<Message> rows = new List<Message>();
            foreach (FileReceipt entry in receipts.Where(
                    e => e.path.StartsWith(Prefix, StringComparison.Ordinal))) {
                using (TextReader reader = new StreamReader(entry.Open(staging))) Read(
                    reader, rows, session, world, false, cancel);
            }
            List<Message> server = new List<Message>();
            // Only server reads are guarded: an IOException is reported through issue so local
            // chat is still written, keeping any server rows parsed before the failure, while a
            // local read error propagates.
            try {
                foreach (FileReceipt entry in receipts)
                    if (entry.path.StartsWith("server/logs/exporter/chat", StringComparison.Ordinal) &&
                            entry.path.EndsWith(".jsonl", StringComparison.Ordinal)) {
                        // With no server session, session is null and world 0, so no server row
                        // counts as current and server rows keep only the world they log
                        // themselves.
                        using (TextReader reader = new StreamReader(entry.Open(staging)))
                            Read(reader, server, Text(serverSession == null ? null :
                                serverSession["id"]), Number(serverSession == null ? null :
                                serverSession["worldUid"]), true, cancel);
                    }
            } catch (IOException e) { issue("Server chat transcript: " + e.Message); }
            // Returning null here means no Chat.txt is created.
            if (rows.Count == 0 && server.Count == 0) return null;
            // The array holds the same Message objects as rows and server, so Mirrored flags set
            // through the lists are visible here; the order of the three passes matters because
            // each skips rows already mirrored.
            Message[] transcript = rows.Concat(server).ToArray();
            MergeSends(transcript, cancel);
            MergeSayFanout(transcript, cancel);
            MergeMirrors(rows, server);
            // Sorting before grouping keeps each group in time order, with unknown times last;
            // GroupBy keeps groups in order of first message. All current rows share one group
            // whatever their session, while earlier rows split by session and by local versus
            // server. The stable descending sort on the bool then moves the current group to the
            // front.
            IOrderedEnumerable<IGrouping<Tuple<bool, string, bool>, Message>> sessions =
                transcript.Where(message => !message.Mirrored)
                    .OrderBy(message => message.Time ?? DateTime.MaxValue)
                    .GroupBy(message => Tuple.Create(message.Current,
                        message.Current ? null : message.Session, !message.Current && message.Server))
                    .OrderByDescending(group => group.Key.Item1);
            using (StreamWriter writer = new StreamWriter(Path.Combine(staging, Name))) foreach (
                    IGrouping<Tuple<bool, string, bool>, Message> group in sessions) {
                if (!group.Key.Item1) includesEarlierChat = true;
                // The header time is that of the group's earliest message, or "Time unknown" when
                // none of its messages has a time.
                writer.WriteLine((group.Key.Item1 ? "This session" : "Earlier session") + " · " +
                    Time(group.First()));
                foreach (Message message in group) {
                    if (cancel()) throw new OperationCanceledException();
                    // Server notices are labelled without channel or player; a missing player name
                    // falls back to a fixed label.
                    string who = message.Notice ? "Server notice" :
                        message.Channel + "  " + SingleLine(message.Player ?? "Unknown player");
                    writer.WriteLine(Time(message) + "  " + who + ": " + SingleLine(message.Text));
                }
                writer.WriteLine();
            }
            return Name;
        }

        sealed class Message {
            /// <summary>
            /// Mirrored marks a row as a duplicate that the writer skips; Current means it belongs
            /// to the session passed to Write.
            /// </summary>
            internal string Session, Channel, Player, Account, Text, Source, SendId, TargetZdo;
            internal long World, Peer;
            internal long? RouteId, TargetPeer;
            internal (double, double, double)? Position;
            internal DateTime? Time;
            internal bool Current, Server, Notice, Mirrored;
        }
        /// <summary>Parses the chat.jsonl fields the transcript consumes.</summary>
        static void Read(TextReader reader, List<Message> messages, string session, long world,
                bool server, Func<bool> cancel) {
            // Lines that are not valid JSON are skipped silently; fields may sit under a data
            // object or directly on the packet.
            for (string line; (line = reader.ReadLine()) != null; ) {
                if (cancel()) throw new OperationCanceledException();
                JObject packet;
                try { packet = JObject.Parse(line); } catch (JsonException) { continue; }
                JObject data = packet["data"] as JObject ?? packet;
                string channel = Text(data["channel"]), text = Text(data["text"]);
                // Only say and shout records with a string text survive; everything else is
                // dropped.
                if (channel != "say" && channel != "shout" || text == null) continue;
                string player = Text(data["playerName"]), packetSession = Text(packet["session"]);
                // A null session never matches, so without one no row is current.
                bool current = session != null && packetSession == session;
                long packetWorld = Number(data["worldUid"]);
                string source = Text(data["source"]);
                JObject route = data["route"] as JObject;
                // A row with no worldUid of its own takes the caller's world only when it is
                // current; otherwise World stays 0 and the row is excluded from matching. Time is
                // kept only when the parser produced a date token, and Position only for
                // server-routed says whose route says positionKnown is true.
                messages.Add(new Message {
                    Session = packetSession, Current = current, Server = server,
                    Channel = channel == "say" ? "Say" : "Shout",
                    Text = text, Source = source, SendId = Text(data["sendId"]),
                    RouteId = Integer(route == null ? null : route["messageId"]),
                    TargetPeer = Integer(route == null ? null : route["targetPeerId"]),
                    Player = string.IsNullOrWhiteSpace(player) ? null : player,
                    Account = Text(data["platformUserId"]), World = packetWorld != 0 ? packetWorld :
                        current ? world : 0,
                    Peer = Number(data["senderPeerId"]),
                    Time = packet["utc"] != null && packet["utc"].Type == JTokenType.Date ?
                        (DateTime?)((DateTime)packet["utc"]).ToUniversalTime() : null,
                    TargetZdo = Text(route == null ? null : route["targetZdo"]),
                    Notice = source == "server-notice",
                    Position = channel != "say" || source != "server-routed" || route == null ||
                        route["positionKnown"] == null || route["positionKnown"].Type != JTokenType.Boolean ||
                        !(bool)route["positionKnown"] ? null : ReadPosition(data["position"] as JObject)
                });
            }
        }
        /// <summary>Matches server-routed rows to the local sends they came from by send ID.</summary>
        static void MergeSends(IReadOnlyList<Message> messages, Func<bool> cancel) {
            // authored indexes local send requests by world, peer, channel and send ID. exact
            // indexes local routed rows by the full route key, so a server-routed row, which
            // carries no send ID, can borrow one from its local twin.
            ILookup<Tuple<long, long, string, string>, Message> authored = messages.Where(
                row => row.Source == "local-request" && row.SendId != null).ToLookup(
                row => Tuple.Create(row.World, row.Peer, row.Channel, row.SendId));
            ILookup<Tuple<long, long, string, long?, long?, string>, Message> exact = messages.Where(
                row => row.Source == "local-routed" && row.SendId != null && row.World != 0 &&
                       row.Peer != 0 && row.RouteId != null && row.TargetPeer != null).ToLookup(RouteKey);
            // Local-routed rows are visited too and use their own send ID, so they also get folded
            // into the request they came from.
            foreach (Message packet in messages.Where(row => row.RouteId != null)) {
                if (cancel()) throw new OperationCanceledException();
                string sendId = packet.SendId;
                if (packet.Source == "server-routed") {
                    // No candidates gives a null send ID and the row is skipped; candidates that
                    // disagree on send ID are ambiguous, so the row is left unmerged.
                    IEnumerable<Message> candidates = exact[RouteKey(packet)];
                    sendId = candidates.FirstOrDefault()?.SendId;
                    if (candidates.Any(row => row.SendId != sendId)) continue;
                }
                if (sendId == null) continue;
                Message local = authored[Tuple.Create(packet.World, packet.Peer, packet.Channel, sendId)]
                    .FirstOrDefault();
                if (local == null) continue;
                // The routed copy is hidden and the authored request survives, inheriting the
                // player name if it had none and current status if the copy was current.
                packet.Mirrored = true; local.Player = local.Player ?? packet.Player;
                local.Current |= packet.Current;
            }
        }
        /// <summary>
        /// Text is part of the key, so a route match also requires identical message text.
        /// </summary>
        static Tuple<long, long, string, long?, long?, string> RouteKey(Message packet) {
            return Tuple.Create(packet.World, packet.Peer, packet.Channel, packet.RouteId, packet.TargetPeer,
                                packet.Text);
        }
        /// <summary>
        /// Merges the server's per-recipient copies of one say. Rows without a send ID are matched by
        /// adjacent sequence, time, target object and exact position.
        /// </summary>
        static void MergeSayFanout(IEnumerable<Message> messages, Func<bool> cancel) {
            // Only server-routed says without a send ID are eligible, and every field used below
            // must be known; rows are grouped per source log, session, world and sender peer.
            foreach (IGrouping<Tuple<bool, string, long, long>, Message> group in messages.Where(row =>
                    row.Channel == "Say" && row.Source == "server-routed" && !row.Mirrored &&
                    row.SendId == null && !string.IsNullOrEmpty(row.Session) &&
                    row.World != 0 && row.Peer != 0 && row.Time != null &&
                    row.RouteId != null && row.TargetPeer != null && row.TargetPeer != 0 &&
                    row.TargetPeer != row.Peer && !string.IsNullOrEmpty(row.TargetZdo) &&
                    row.Position != null).GroupBy(row => Tuple.Create(row.Server, row.Session,
                                                                       row.World, row.Peer))) {
                HashSet<long> targets = new HashSet<long>();
                Message previous = null;
                long previousSequence = 0;
                // Ordering by time then route ID puts one say's fan-out copies next to each other.
                foreach (Message packet in group.OrderBy(row => row.Time).ThenBy(row => row.RouteId)) {
                    if (cancel()) throw new OperationCanceledException();
                    // A row joins the current run only when its route ID is exactly one more than
                    // the row just before it, it is within 20 ms of the run's first row, every
                    // content field matches and its target peer is new to the run. For example,
                    // route IDs 7, 8 and 9 at 0, 5 and 12 ms to three different peers collapse
                    // onto 7; a 9 aimed at 7's peer again starts a new run.
                    if (previous != null && packet.RouteId.Value - previousSequence == 1 &&
                            (packet.Time.Value - previous.Time.Value).TotalMilliseconds <= 20 &&
                            packet.TargetZdo == previous.TargetZdo &&
                            packet.Position == previous.Position && packet.Text == previous.Text &&
                            packet.Player == previous.Player && packet.Account == previous.Account &&
                            targets.Add(packet.TargetPeer.Value)) packet.Mirrored = true;
                    else {
                        // A row that breaks the run becomes its new head and resets the set of
                        // target peers.
                        previous = packet; targets.Clear(); targets.Add(packet.TargetPeer.Value);
                    }
                    // Updated for every row, including hidden ones, so adjacency is always judged
                    // against the immediately preceding route ID.
                    previousSequence = packet.RouteId.Value;
                }
            }
        }
        /// <summary>Merges local-log rows into the matching server-received rows.</summary>
        static void MergeMirrors(IEnumerable<Message> local, IEnumerable<Message> server) {
            // Local rows with a send ID are left to MergeSends; a host's own sends reach the
            // server log with one and pair here with their receipts. Unknown world, peer or time
            // rule a row out.
            bool Matchable(Message message) {
                return !message.Mirrored && (message.SendId == null || message.Server) && message.World != 0 &&
                    message.Peer != 0 && message.Time != null;
            }
            ILookup<Tuple<long, long, string, string>, Message> remote = server.Where(Matchable).ToLookup(
                message => Tuple.Create(message.World, message.Peer, message.Channel, message.Text));
            foreach (IGrouping<Tuple<long, long, string, string>, Message> group in local.Where(Matchable)
                    .GroupBy(message => Tuple.Create(message.World, message.Peer,
                                                     message.Channel, message.Text))) {
                // Both sides are walked in time order as two pointers, each server row pairing
                // with at most one local row.
                using (IEnumerator<Message> pair =
                        remote[group.Key].OrderBy(message => message.Time).GetEnumerator()) {
                    bool available = pair.MoveNext();
                    foreach (Message message in group.OrderBy(row => row.Time)) {
                        // Server rows more than 2 s earlier than the local row can no longer match
                        // and are passed over; if none remain, the rest of the group cannot match
                        // either.
                        while (available && pair.Current.Time.Value - message.Time.Value <
                                   TimeSpan.FromMilliseconds(-2000.0)) available = pair.MoveNext();
                        if (!available) break;
                        // A server row more than 2 s later leaves this local row unmatched but
                        // stays available for later local rows. For example, with server rows at
                        // 7.0 s and 11.5 s and a local row at 10.0 s, 7.0 is skipped and 11.5
                        // pairs.
                        if (pair.Current.Time.Value - message.Time.Value > TimeSpan.FromMilliseconds(2000.0))
                            continue;
                        // A missing account on either side counts as agreement; conflicting
                        // accounts leave the local row visible without advancing the server
                        // pointer.
                        if (string.IsNullOrEmpty(message.Account) ||
                                string.IsNullOrEmpty(pair.Current.Account) ||
                                message.Account == pair.Current.Account) {
                            // The server row survives and absorbs the local row's player name,
                            // notice flag and current status.
                            pair.Current.Player = pair.Current.Player ?? message.Player;
                            pair.Current.Notice |= message.Notice; pair.Current.Current |= message.Current;
                            message.Mirrored = true; available = pair.MoveNext();
                        }
                    }
                }
            }
        }

        /// <summary>Position coordinates, or null.</summary>
        static (double, double, double)? ReadPosition(JObject position) {
            // Integer tokens are accepted and converted, so a whole-number coordinate is kept.
            double? Coordinate(JToken value) {
                return value != null && (value.Type == JTokenType.Float || value.Type == JTokenType.Integer) ?
                    (double?)value : null;
            }
            double? x = Coordinate(position == null ? null : position["x"]);
            double? y = Coordinate(position == null ? null : position["y"]);
            double? z = Coordinate(position == null ? null : position["z"]);
            // All three coordinates must be present and numeric, or there is no position at all.
            return x.HasValue && y.HasValue && z.HasValue ?
                ((double, double, double)?)(x.Value, y.Value, z.Value) : null;
        }
        static string Text(JToken value) {
            return value != null && value.Type == JTokenType.String ? (string)value : null;
        }
        static long? Integer(JToken value) {
            JValue number = value as JValue;
            // Only values held as long count; floats and strings give null.
            return number != null && number.Value is long ? (long?)(long)number.Value : null;
        }
        static string Time(Message message) {
            // Times were converted to UTC in Read, so the suffix holds.
            return message.Time?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'",
                CultureInfo.InvariantCulture) ?? "Time unknown";
        }
        static string SingleLine(string text) {
            // CRLF is replaced first so it becomes one escaped newline rather than two.
            return text.Replace("\r\n", "\\n").Replace("\r", "\\n").Replace("\n", "\\n");
        }
    }
}
