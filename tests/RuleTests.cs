// The rules the jobs rest on, tested where they live.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ValheimLogExporter;
using Xunit;

namespace Tests
{
    public class RuleTests
    {
        private static string Temp()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lx-rule-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// SafeRelative accepts forward-slash relative paths and throws IOException on empty,
        /// rooted, dot-segment, backslash, drive-prefixed, doubled-slash or wildcard input, and on
        /// device-like names such as con and LPT1 even with an extension, while COM0 passes.
        /// </summary>
        [Fact]
        public void ArchivePathsMustBeSafeAndRelative()
        {
            Assert.Equal("logs/a.txt", ArchiveCore.SafeRelative("logs/a.txt"));
            Assert.Equal("COM0/x", ArchiveCore.SafeRelative("COM0/x"));
            foreach (string unsafePath in new[] { "", "/etc/x", "../x", "a/./b", "a\\b", "c:x", "a//b", "dot./x", "con.txt", "LPT1", "a?b" })
                Assert.Throws<IOException>(() => ArchiveCore.SafeRelative(unsafePath));
            string root = Temp();
            // root + "x/file" shares the root's text as a prefix but names a sibling folder, so
            // Relative must reject it rather than treat a string prefix as containment.
            Assert.Throws<IOException>(() => ArchiveCore.Relative(root, root + "x/file"));
        }

        /// <summary>
        /// The zip is written to the .partial path and only then published under the final name;
        /// the test reads the entries back to confirm the published archive holds exactly a.txt.
        /// </summary>
        [Fact]
        public void VerifiedZipIsPublishedOnlyWhenEveryEntryMatches()
        {
            string staging = Temp(), output = Temp();
            File.WriteAllText(Path.Combine(staging, "a.txt"), "alpha");
            string final = Path.Combine(output, "ok.zip");
            ArchiveCore.ZipVerified(staging, final + ".partial", final, () => false, null);
            Assert.Equal(new[] { "a.txt" }, GameRun.Entries(final));
            // The receipt has the right length for "alpha" (5 bytes) but a hash the test expects
            // not to match, so verification must fail.
            var wrong = new List<FileReceipt> { new FileReceipt { path = "a.txt", bytes = 5, sha256 = new string('0', 64) } };
            string other = Path.Combine(output, "bad.zip");
            Assert.Throws<IOException>(() => ArchiveCore.ZipVerified(staging, other + ".partial", other, () => false, null, null, wrong));
            // A failed verification leaves no published archive behind.
            Assert.False(File.Exists(other));
            // Zipping again to an existing final path throws, so a published archive is not
            // overwritten.
            Assert.Throws<IOException>(() => ArchiveCore.ZipVerified(staging, final + ".partial", final, () => false, null));
        }

        /// <summary>
        /// Builds the smallest save generation VerifyWorld accepts: an .ok marker, an .fwl2 header
        /// whose body is length-prefixed and ends with the owner uid, a .db2 file, and a .chunks
        /// map; withChunk decides whether the chunk file the map names is present.
        /// </summary>
        private static void WriteGeneration(string folder, uint generation, long uid, bool withChunk)
        {
            string prefix = Path.Combine(folder, "_main." + generation);
            File.WriteAllBytes(prefix + ".ok", BitConverter.GetBytes(42));
            var body = new MemoryStream();
            using (var meta = new BinaryWriter(body)) { meta.Write(42); meta.Write("w"); meta.Write("seed"); meta.Write(1); meta.Write(uid); }
            File.WriteAllBytes(prefix + ".fwl2", BitConverter.GetBytes((int)body.ToArray().Length).Concat(body.ToArray()).ToArray());
            File.WriteAllBytes(prefix + ".db2", BitConverter.GetBytes(42));
            using (var map = new BinaryWriter(File.Create(prefix + ".chunks")))
            {
                map.Write((ushort)42); map.Write(3); map.Write(1);
                // The map entry holds the coordinate 0x0102, a zero byte and the generation, which
                // is why the chunk file below is named "01_02__0_" plus the generation.
                map.Write((ushort)0x0102); map.Write((byte)0); map.Write(generation); map.Write(3);
            }
            if (withChunk) File.WriteAllText(Path.Combine(folder, "01_02__0_" + generation + ".chunk"), "data");
        }

        [Fact]
        public void WorldGenerationNeedsItsHeadersChunksAndOwner()
        {
            string folder = Temp();
            WriteGeneration(folder, 3, 77, true);
            // With the matching owner uid 77, VerifyWorld returns the chunk count of 1; uid 78, an
            // absent generation 4 and a deleted chunk file each throw IOException.
            Assert.Equal(1, ArchiveCore.VerifyWorld(folder, 3, null, 77));
            Assert.Throws<IOException>(() => ArchiveCore.VerifyWorld(folder, 3, null, 78));
            Assert.Throws<IOException>(() => ArchiveCore.VerifyWorld(folder, 4));
            File.Delete(Path.Combine(folder, "01_02__0_3.chunk"));
            Assert.Contains("chunk missing", Assert.Throws<IOException>(() => ArchiveCore.VerifyWorld(folder, 3)).Message);
        }

        [Fact]
        public void TransferFramesRoundTripAndRejectDamage()
        {
            byte[] frame = TransferProtocol.Encode(TransferProtocol.Kind.Chunk, "id", 65536, "text", new byte[] { 1, 2, 3 });
            var decoded = TransferProtocol.Decode(frame);
            Assert.Equal((TransferProtocol.Kind.Chunk, "id", 65536L, "text"), (decoded.kind, decoded.id, decoded.number, decoded.text));
            Assert.Equal(new byte[] { 1, 2, 3 }, decoded.data);
            // One trailing byte makes Decode throw IOException, while a frame cut to 10 bytes ends
            // the read early with EndOfStreamException.
            Assert.Throws<IOException>(() => TransferProtocol.Decode(frame.Append((byte)0).ToArray()));
            Assert.Throws<EndOfStreamException>(() => TransferProtocol.Decode(frame.Take(10).ToArray()));
            // Encode accepts a number one past MaxArchive, so the range check lives in Decode.
            Assert.Throws<IOException>(() => TransferProtocol.Decode(TransferProtocol.Encode(TransferProtocol.Kind.Next, "", TransferProtocol.MaxArchive + 1)));
            // IsHash rejects 64 uppercase characters, while a GUID in "N" format (32 lowercase hex
            // digits) passes IsId.
            Assert.False(TransferProtocol.IsHash(new string('A', 64)));
            Assert.True(TransferProtocol.IsId(Guid.NewGuid().ToString("N")));
            Assert.Throws<IOException>(() => new WirePayload(new byte[WirePayload.MaximumBytes + 1]));
        }

        [Fact]
        public void PartNamesAndMissingParts()
        {
            // A single part keeps the plain name; otherwise part numbers are zero-padded to the
            // digit count of the total, so 3 of 12 becomes 03 and 7 of 123 becomes 007.
            Assert.Equal("n.zip", LogsetNames.PartName("n", 1, 1));
            Assert.Equal("Part 03 of 12 - n.zip", LogsetNames.PartName("n", 3, 12));
            Assert.Equal("Part 007 of 123 - n.zip", LogsetNames.PartName("n", 7, 123));
            // With parts 1 and 3 of 3 present, part 2 is missing; adding it completes the set, and
            // a lone single-part name never counts as missing.
            var parts = new HashSet<string> { LogsetNames.PartName("n", 1, 3), LogsetNames.PartName("n", 3, 3) };
            Assert.True(LogsetNames.HasMissingParts("n", parts));
            parts.Add(LogsetNames.PartName("n", 2, 3));
            Assert.False(LogsetNames.HasMissingParts("n", parts));
            Assert.False(LogsetNames.HasMissingParts("n", new HashSet<string> { "n.zip" }));
        }

        [Fact]
        public void ClientJournalSegmentsAreOpenUntilSealed()
        {
            string folder = Temp();
            // The journal reads this flag through the lambda on each write, so flipping it later
            // changes where the next record goes.
            bool client = true;
            using var journal = new Journal(folder, "p", () => client);
            journal.Write("chat", "s", new { text = "a" });
            // While the flag is set, chat goes to the client subfolder as an .open segment that
            // stays open until SealClientRecordings renames it to its sealed path.
            string open = Assert.Single(Directory.GetFiles(Path.Combine(folder, "client")));
            Assert.EndsWith(".jsonl.open", open);
            journal.SealClientRecordings();
            Assert.True(File.Exists(LogSegment.SealedPath(open)));
            client = false;
            // With the flag cleared, the same kind lands in a chat-*.jsonl file at the top of the
            // folder; an unknown kind throws ArgumentException.
            journal.Write("chat", "s", new { text = "b" });
            Assert.Single(Directory.GetFiles(folder, "chat-*.jsonl"));
            Assert.Throws<ArgumentException>(() => journal.Write("other", "s", null));
        }

        [Fact]
        public void RecordingIsRetiredAfterTwoMatchingExportsAndThenDeleted()
        {
            string root = Temp(), journals = Path.Combine(root, "logs");
            string file = Path.Combine(journals, "client", "events-1.jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{}\n");
            var receipt = new FileReceipt { path = "logs/exporter/events-1.jsonl", bytes = 3, sha256 = ArchiveCore.Hash(file) };
            // The error callback throws, so any problem LocalLogHistory reports fails the test.
            var history = new LocalLogHistory(root, journals, message => throw new Exception(message));
            Assert.True(history.IsClosedRecording(file));
            // One export recording the file's current length and hash does not retire it, and the
            // file stays.
            history.Record(new[] { receipt }, true);
            Assert.Null(history.Retired(receipt.path));
            Assert.True(File.Exists(file));
            // Growing the file changes its receipt (3 to 6 bytes), so the next export starts a new
            // count: the first matching export keeps the file, the second deletes it.
            File.AppendAllText(file, "{}\n");
            var grown = new FileReceipt { path = receipt.path, bytes = 6, sha256 = ArchiveCore.Hash(file) };
            history.Record(new[] { grown }, true);
            Assert.True(File.Exists(file));
            history.Record(new[] { grown }, true);
            Assert.False(File.Exists(file));
            var chat = new FileReceipt { path = "logs/exporter/chat-1.jsonl", bytes = 3, sha256 = receipt.sha256 };
            // The same receipt listed twice in one call counts once, so chat-1 is not retired.
            history.Record(new[] { chat, chat }, true);
            Assert.Null(history.Retired(chat.path));
        }

        [Fact]
        public void ChatTranscriptFoldsLinkedSendsAndMarksEarlierSessions()
        {
            string staging = Temp();
            string Line(string session, string source, string text, object route = null) => JsonConvert.SerializeObject(new
            {
                utc = "2026-12-16T01:00:00Z", session, kind = "chat",
                data = new { source, channel = "say", senderPeerId = 5, playerName = "Ann", worldUid = 9, text, route, sendId = "s1" }
            });
            // The request and the routed send share sendId s1, and the third line comes from
            // another session, "old".
            File.WriteAllLines(Path.Combine(staging, "f0"), new[]
            {
                Line("now", "local-request", "hi"),
                Line("now", "local-routed", "hi", new { messageId = 1, targetPeerId = 0 }),
                Line("old", "client-received", "before")
            });
            var receipts = new[] { new FileReceipt { path = "logs/exporter/chat-1.jsonl", stagedPath = "f0" } };
            // Write returns the transcript's file name and sets earlier because a line from a
            // session other than "now" was found.
            Assert.Equal("Chat.txt", ChatTranscript.Write(staging, receipts, "now", 9, null, () => false, _ => { }, out bool earlier));
            Assert.True(earlier);
            string[] lines = File.ReadAllLines(Path.Combine(staging, "Chat.txt"));
            // The linked request and routed send fold into one transcript line.
            Assert.Single(lines, l => l.EndsWith("Say  Ann: hi"));
            Assert.StartsWith("This session", lines[0]);
            Assert.Contains(lines, l => l.StartsWith("Earlier session"));
            // With no receipts, no transcript is written and Write returns null.
            Assert.Null(ChatTranscript.Write(Temp(), receipts.Take(0), "now", 9, null, () => false, _ => { }, out _));
        }

        [Fact]
        public void ANewerChatRecorderKeepsItsHooksWhenAnOlderOneIsDisposed()
        {
            string folder = Temp();
            var journal = new Journal(folder, "test");
            var older = new ChatRecorder(journal, new SessionContext(), _ => { });
            using (new ChatRecorder(journal, new SessionContext(), _ => { }))
            {
                // Disposing the older recorder while the newer one is live must not remove the
                // newer one's hooks, so the message below still reaches the journal.
                older.Dispose();
                var holder = new UnityEngine.GameObject("chat");
                holder.SetActive(false);
                holder.AddComponent<Chat>().OnNewChatMessage(7, UnityEngine.Vector3.zero, Talker.Type.Normal, null, "still heard");
            }
            journal.Dispose();
            Assert.Contains("still heard", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "chat-*"))));
        }

        [Fact]
        public void TraceWriterNumbersEveryRecordWritesEachCatalogOnceAndSealsOnFlush()
        {
            string folder = Temp();
            using var writer = new EwpTraceWriter(folder, "p", 2, 4194304, () => true);
            // Once stopped, the writer refuses new records and Enqueue returns false.
            writer.RequestStop();
            Assert.False(writer.Enqueue("s", new { n = 0 }));
            using var trace = new EwpTraceWriter(folder, "p", 8, 4194304, () => true);
            // All three records carry the same catalog key "0:1", so the catalog is written with
            // only one of them.
            for (int i = 1; i <= 3; i++) Assert.True(trace.Enqueue("s", new { n = i }, "0:1", new { source = "x" }));
            Assert.True(trace.Flush(5000, true));
            string file = Assert.Single(Directory.GetFiles(Path.Combine(folder, "client"), "ewp-*.jsonl"));
            var lines = File.ReadAllLines(file).Select(Newtonsoft.Json.Linq.JObject.Parse).ToArray();
            // Sequence numbers start at 1 and increase by one for each record in the sealed file.
            Assert.Equal(new[] { 1L, 2, 3 }, lines.Select(l => (long)l["sequence"]));
            Assert.Single(lines, l => l["catalog"].HasValues);
        }

        [Fact]
        public void FramerateDipsCountOnlyWhenSustained()
        {
            // Runs 2 s at 0.01 s per frame, then a low stretch at the given frame time, then 5 s
            // back at 0.01 s, and returns the recorder's report.
            string Report(double frameSeconds, double lowSeconds)
            {
                var recorder = new FramerateRecorder(50);
                double time = 0;
                for (; time < 2; time += 0.01) recorder.Record(time);
                for (double end = time + lowSeconds; time < end; time += frameSeconds) recorder.Record(time);
                for (double end = time + 5; time < end; time += 0.01) recorder.Record(time);
                return recorder.Report();
            }
            // 3 s of 0.04 s frames counts as one sustained dip, 1 s of them as none, and 0.3 s of
            // 0.15 s frames as two long frames; a recorder with no samples reports null.
            Assert.Contains("Sustained dips: 1", Report(0.04, 3));
            Assert.Contains("Sustained dips: 0", Report(0.04, 1));
            Assert.Contains("Long frames: 2", Report(0.15, 0.3));
            Assert.Null(new FramerateRecorder(50).Report());
        }
    }
}
