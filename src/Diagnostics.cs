/*
 * Forwards BepInEx log events into a bounded diagnostic record of the world-expansion mod. Only
 * fatal, error and warning events whose source name or message mentions that mod are kept. Each
 * kept event is added to an eight-entry in-memory queue, which Capture copies and Reset empties
 * under the same lock. Each kept event is also written to the journal's "diagnostics" stream under
 * the current session id. A journal failure is stored in Failure instead of being thrown back to
 * the logger.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ValheimLogExporter
{
    // Bounded optional diagnostics for advisory compatibility experiments.
    internal sealed class Diagnostics : ILogListener
    {
        private readonly object gate = new object();
        private readonly Queue<string> recent = new Queue<string>();
        private readonly Journal journal;
        private readonly Func<string> session;

        internal string Failure { get; private set; }

        internal Diagnostics(Journal journal, Func<string> session)
        {
            this.journal = journal;
            this.session = session;
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            // Level is a flags value, so the bitwise test passes any event that carries at least
            // one of the three levels; for example, Warning|Info passes.
            if ((e.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) == 0) return;
            string source = e.Source.SourceName;
            string data = Convert.ToString(e.Data);
            // Source and message are lowercased together, so a keyword matches in either part
            // regardless of case. "ewp" counts only between non-letters, so "viewport" does not
            // match.
            string identity = (source + " " + data).ToLowerInvariant();
            if (!identity.Contains("expand world") && !identity.Contains("expand_world") && !Regex.IsMatch(identity, "(?<![a-z])ewp(?![a-z])"))
                return;
            lock (gate)
            {
                // The gate keeps the queue consistent with Capture and Reset. Once the queue
                // exceeds eight entries the oldest is dropped, so the ninth event evicts the
                // first.
                recent.Enqueue(source + ": " + data);
                while (recent.Count > 8) recent.Dequeue();
            }
            try
            {
                journal.Write("diagnostics", session(), new
                {
                    source,
                    level = e.Level.ToString(),
                    message = data
                });
            }
            catch (Exception error)
            {
                // Only the latest journal error is kept, and the event stays in the queue even
                // when the write fails.
                Failure = "Diagnostic journal unavailable: " + error.Message;
            }
        }

        internal string[] Capture()
        {
            // Returns a copy, so callers can read it after the lock is released.
            lock (gate) return recent.ToArray();
        }

        internal void Reset()
        {
            lock (gate) recent.Clear();
        }

        public void Dispose()
        {
        }
    }
}
