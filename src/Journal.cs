/*
 * Appends one JSON line per Write to a segment file for that kind, named from the kind, UTC time,
 * process and a sequence number. A writer is replaced when its file reaches SegmentBytes, or when
 * its .open state no longer matches clientRecording. This sends lines written during client
 * recording to .open files under the client folder and all other lines to the root. All access is
 * serialised on gate, and once Dispose has run, writes are dropped silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ValheimLogExporter;

internal sealed class Journal : IDisposable
{
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes. Size is checked before each write, so a segment can exceed
    /// this by one line.
    /// </summary>
    internal const long SegmentBytes = 4L << 20;

    private readonly string directory;
    private readonly string process;
    private readonly Func<bool> clientRecording;
    private int sequence;
    private bool disposed;
    private readonly object gate = new();
    private readonly Dictionary<string, StreamWriter> writers = new();

    internal Journal(string directory, string process, Func<bool> clientRecording = null)
    {
        this.directory = directory;
        this.process = process;
        this.clientRecording = clientRecording;
        ArchiveCore.RejectLinks(directory);
        Directory.CreateDirectory(directory);
    }

    internal void Write(string kind, string session, object data)
    {
        if(kind != "chat" && kind != "events" && kind != "diagnostics")
            throw new ArgumentException("Unknown journal.");
        lock(gate)
        {
            if(disposed)
                return;
            // A null clientRecording counts as not recording.
            bool client = clientRecording?.Invoke() == true;
            if(writers.TryGetValue(kind, out StreamWriter writer)
                && (writer.BaseStream.Length >= SegmentBytes || LogSegment.IsOpen(((FileStream)writer.BaseStream).Name) != client))
            {
                writers.Remove(kind);
                LogSegment.Close(writer);
                writer = null;
            }
            if(writer == null)
            {
                string name = kind + "-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + process
                    + "-" + (++sequence) + ".jsonl";
                // autoFlush is true, so each line reaches the file as soon as it is written.
                writer = LogSegment.Open(directory, name, client, true);
                writers.Add(kind, writer);
            }
            writer.WriteLine(JsonConvert.SerializeObject(new { utc = DateTime.UtcNow.ToString("o"), process, session, kind, data }));
        }
    }

    /// <summary>
    /// Only client writers are sealed here; the next Write for that kind opens a fresh segment.
    /// </summary>
    internal void SealClientRecordings()
    {
        lock(gate)
            CloseWriters(true);
    }

    private void CloseWriters(bool clientOnly = false)
    {
        // The pairs are copied to an array because entries are removed during the loop.
        foreach(KeyValuePair<string, StreamWriter> pair in writers.ToArray())
        {
            if(clientOnly && !LogSegment.IsOpen(((FileStream)pair.Value.BaseStream).Name))
                continue;
            writers.Remove(pair.Key);
            LogSegment.Close(pair.Value);
        }
    }

    public void Dispose()
    {
        lock(gate)
        {
            disposed = true;
            CloseWriters();
        }
    }
}
