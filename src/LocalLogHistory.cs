/*
 * Tracks which closed recordings have been exported, keyed by archive path, and deletes local
 * copies once they are confirmed. Each Record counts consecutive exports that report the same
 * SHA-256 and length. At two matching copies with autoClear set (and, on servers, a file untouched
 * for 15 minutes), the mark becomes Retired. ReclaimClosedFiles deletes a retired file only if its
 * current length and hash still match, and forgets the mark once neither the file nor its .open
 * form exists. The state is written as JSON through a temporary file; when no state file exists, a
 * client imports the older local-log-history.json format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValheimLogExporter;

internal sealed class LocalLogHistory
{
    internal const string ArchivePrefix = "logs/exporter/";

    private const int CopiesRequired = 2;
    /// <summary>
    /// Valid accepts up to 3 copies even though new marks stop at CopiesRequired.
    /// </summary>
    private const int LegacyMaxCopies = 3;

    private readonly string stateFile;
    private readonly string recordingDirectory;
    private readonly bool server;
    private readonly Action<string> warning;
    private readonly object gate = new();
    /// <summary>
    /// Dictionaries are never changed after being stored here; each update swaps in a new one, so
    /// Retired and CanClear can read without taking gate.
    /// </summary>
    private volatile Dictionary<string, RecordingMark> marks;
    /// <summary>
    /// True when some client-owned mark is not yet retired, that is, when ClearExported would
    /// retire something.
    /// </summary>
    private volatile bool canClear;

    internal bool CanClear => canClear;

    internal LocalLogHistory(string directory, string journals, Action<string> warning, bool server = false)
    {
        this.server = server;
        stateFile = Path.Combine(directory, server ? "server-trace-history.json" : "recording-history.json");
        recordingDirectory = Path.GetFullPath(Path.Combine(journals, server ? LogSegment.ServerTraceFolder : LogSegment.ClientFolder));
        this.warning = warning;
        marks = Load(Path.Combine(directory, "local-log-history.json"));
        canClear = marks.Values.Any(CanRetire);
    }

    internal bool IsClosedRecording(string source)
    {
        // Windows paths compare case-insensitively.
        StringComparison comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The source must carry an accepted recording name and sit directly in recordingDirectory.
        return RecordingName(ArchivePrefix + Path.GetFileName(source)) != null
            && string.Equals(Path.GetDirectoryName(Path.GetFullPath(source)), recordingDirectory, comparison);
    }

    /// <summary>
    /// Only retired marks yield a receipt, rebuilt from the stored length and hash.
    /// </summary>
    internal FileReceipt Retired(string path) => marks.TryGetValue(path, out RecordingMark mark) && mark.Retired
        ? new FileReceipt { path = path, bytes = mark.Bytes, sha256 = mark.Sha256 } : null;

    internal void Record(IReadOnlyList<FileReceipt> recordings, bool autoClear)
    {
        lock(gate)
        {
            if(recordings.Count > 0)
            {
                DateTime stableQuietBefore = DateTime.UtcNow.AddMinutes(-15);
                Dictionary<string, RecordingMark> next = new(marks, StringComparer.Ordinal);
                foreach(FileReceipt recording in recordings)
                {
                    string name = RecordingName(recording.path);
                    if(name == null)
                        continue;
                    // Example: the first export gives 1, a second export with the same hash and
                    // length gives 2, and any change resets the count to 1; it never goes above 2.
                    int copies = marks.TryGetValue(recording.path, out RecordingMark previous) && previous.Matches(recording)
                        ? Math.Min(CopiesRequired, previous.Copies + 1) : 1;
                    next[recording.path] = new RecordingMark
                    {
                        Sha256 = recording.sha256,
                        Bytes = recording.bytes,
                        Copies = copies,
                        ClientOwned = true,
                        Retired = autoClear && copies == CopiesRequired
                            && (!server || File.GetLastWriteTimeUtc(Path.Combine(recordingDirectory, name)) <= stableQuietBefore)
                    };
                }
                Save(next);
            }
            // Reclaiming runs even when this call brought no receipts.
            if(autoClear)
                ReclaimClosedFiles();
        }
    }

    internal void ClearExported()
    {
        if(server)
            return;
        lock(gate)
        {
            // Every client-owned mark is retired, whatever its copy count.
            Save(marks.ToDictionary(pair => pair.Key,
                pair => CanRetire(pair.Value) ? pair.Value.Retire() : pair.Value,
                StringComparer.Ordinal));
            ReclaimClosedFiles();
        }
    }

    private static bool CanRetire(RecordingMark mark) => mark.ClientOwned && !mark.Retired;

    private Dictionary<string, RecordingMark> Load(string legacyFile)
    {
        try
        {
            ArchiveCore.RejectLinks(stateFile);
            if(!File.Exists(stateFile))
                return server ? new(StringComparer.Ordinal) : ImportLegacy(legacyFile);
            Dictionary<string, RecordingMark> next =
                JsonConvert.DeserializeObject<Dictionary<string, RecordingMark>>(File.ReadAllText(stateFile));
            // A single invalid entry rejects the whole file, while entries whose keys are not
            // recording names are dropped without warning.
            if(next != null && next.Values.All(Valid))
                return next.Where(pair => RecordingName(pair.Key) != null).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            throw new IOException("Invalid recording history file.");
        }
        catch(Exception exception)
        {
            // On any failure the history starts empty, so nothing is retired and no local file is
            // deleted.
            warning("Recording history could not be read: " + exception.Message);
            return new(StringComparer.Ordinal);
        }
    }

    private Dictionary<string, RecordingMark> ImportLegacy(string path)
    {
        Dictionary<string, RecordingMark> next = new(StringComparer.Ordinal);
        ArchiveCore.RejectLinks(path);
        if(!File.Exists(path))
            return next;
        foreach(JProperty property in JObject.Parse(File.ReadAllText(path)).Properties())
        {
            if(!property.Name.StartsWith(ArchivePrefix, StringComparison.Ordinal)
                || !property.Name.EndsWith(".jsonl", StringComparison.Ordinal)
                || property.Value is not JObject value)
                continue;
            // In the older format, End holds the byte length; if it is missing it becomes 0, which
            // Valid rejects.
            long bytes = (long?)value["End"] ?? 0;
            string recordingName = RecordingName(property.Name);
            if(recordingName == null)
                continue;
            bool clientOwned = recordingName == (string)value["ClientFile"];
            // An entry counts as retired when ClearedThrough equals End.
            bool retired = bytes > 0 && (long?)value["ClearedThrough"] == bytes;
            RecordingMark mark = new()
            {
                Sha256 = (string)value["PrefixHash"],
                Bytes = bytes,
                Copies = retired ? CopiesRequired : (long?)value["PreviousEnd"] == bytes ? CopiesRequired : 1,
                ClientOwned = clientOwned,
                Retired = retired
            };
            // Entries that are neither client-owned nor retired are dropped.
            if((clientOwned || retired) && Valid(mark))
                next.Add(property.Name, mark);
        }
        return next;
    }

    /// <summary>
    /// 64 characters is the length of a hex SHA-256.
    /// </summary>
    private static bool Valid(RecordingMark mark) => mark != null && mark.Bytes > 0
        && mark.Sha256?.Length == 64 && mark.Copies >= 1 && mark.Copies <= LegacyMaxCopies;

    private string RecordingName(string path)
    {
        string name = Path.GetFileName(path);
        bool trace = name.StartsWith("ewp-", StringComparison.Ordinal);
        // Accepts only "logs/exporter/<name>" ending in .jsonl, where the name starts with ewp-
        // or, on a client, events- or diagnostics-. For example, "logs/exporter/events-a.jsonl" is
        // accepted on a client but not on a server, and "logs/exporter/chat-a.jsonl" is never
        // accepted.
        return path != ArchivePrefix + name || !name.EndsWith(".jsonl", StringComparison.Ordinal)
            || (!trace && (server || (!name.StartsWith("events-", StringComparison.Ordinal) && !name.StartsWith("diagnostics-", StringComparison.Ordinal)))) ? null : name;
    }

    private void ReclaimClosedFiles()
    {
        DateTime stableQuietBefore = DateTime.UtcNow.AddMinutes(-15);
        Dictionary<string, RecordingMark> next = null;
        foreach(KeyValuePair<string, RecordingMark> pair in marks)
        {
            RecordingMark mark = pair.Value;
            if(!mark.ClientOwned || !mark.Retired || RecordingName(pair.Key) is not string recordingName)
                continue;
            string file = Path.Combine(recordingDirectory, recordingName);
            if(File.Exists(file))
            {
                try
                {
                    using Stream stream = SafeLogFile.Read(file);
                    if(server && File.GetLastWriteTimeUtc(file) > stableQuietBefore)
                        continue;
                    // A file whose length or hash differs from the export is kept, as is its mark.
                    if(stream.Length != mark.Bytes || ArchiveCore.Hash(stream) != mark.Sha256)
                        continue;
                    File.Delete(file);
                }
                catch(IOException exception)
                {
                    warning("Could not remove an exported recording: " + exception.Message);
                    continue;
                }
                catch(UnauthorizedAccessException exception)
                {
                    warning("Could not remove an exported recording: " + exception.Message);
                    continue;
                }
            }
            // The mark is kept while a .open file of the same name exists, so it can still be
            // matched once that file is sealed.
            if(!File.Exists(file + ".open"))
                (next ??= new(marks, StringComparer.Ordinal)).Remove(pair.Key);
        }
        if(next != null)
            marks = next;
    }

    private void Save(Dictionary<string, RecordingMark> next)
    {
        ArchiveCore.RejectLinks(stateFile);
        Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
        // A unique temporary name plus CreateNew means two saves never write to the same file.
        string temporary = stateFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using(FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using(StreamWriter writer = new(stream))
            {
                writer.Write(JsonConvert.SerializeObject(next));
                writer.Flush();
                // Flush(true) pushes the data to disk before the temporary file replaces the state
                // file.
                stream.Flush(true);
            }
            if(File.Exists(stateFile))
                File.Replace(temporary, stateFile, null);
            else
                File.Move(temporary, stateFile);
        }
        finally
        {
            // After a successful replace or move the temporary file is gone, so this only cleans
            // up after a failure.
            if(File.Exists(temporary))
                File.Delete(temporary);
        }
        // Memory is updated only after the file write succeeds.
        marks = next;
        canClear = next.Values.Any(CanRetire);
    }

    private sealed class RecordingMark
    {
        /// <summary>
        /// Public fields are what Json.NET serialises into the state file.
        /// </summary>
        public string Sha256;
        public long Bytes;
        public int Copies;
        public bool ClientOwned;
        public bool Retired;

        internal bool Matches(FileReceipt receipt) => Sha256 == receipt.sha256 && Bytes == receipt.bytes;

        /// <summary>
        /// A copy is returned instead of a change in place, because dictionaries already stored in
        /// marks must stay unchanged.
        /// </summary>
        internal RecordingMark Retire() => new()
        {
            Sha256 = Sha256,
            Bytes = Bytes,
            Copies = Copies,
            ClientOwned = ClientOwned,
            Retired = true
        };
    }
}
