// Stand-in for the mod loader's logging: log sources hand every event to Logger.Listeners; the
// disk listener writes BepInEx/LogOutput.log, and warnings and errors are echoed to stderr.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString() => "[" + Level.ToString().PadRight(7) + ":" + Source.SourceName.PadLeft(10) + "] " + Data;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public sealed class ManualLogSource : ILogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Dispatch(this, new LogEventArgs(data, level, this));
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        private static readonly List<ILogListener> listeners = new List<ILogListener>();
        public static ICollection<ILogListener> Listeners => listeners;
        internal static readonly ManualLogSource Unity = new ManualLogSource("Unity Log");
        internal static readonly ManualLogSource Loader = new ManualLogSource("BepInEx");

        /// <summary>
        /// The new source is handed back without being added to a Logger.Sources list, which this
        /// stub lacks, unlike BepInEx, which registers each created source there.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Dispatch(object sender, LogEventArgs eventArgs)
        {
            ILogListener[] current;
            lock (listeners) current = listeners.ToArray();
            foreach (ILogListener listener in current)
            {
                try { listener.LogEvent(sender, eventArgs); }
                catch (Exception error) { Console.Error.WriteLine("Log listener failed: " + error.Message); }
            }
        }
    }

    /// <summary>Writes every event to LogOutput.log, and warnings or worse to stderr.</summary>
    internal sealed class DiskLogListener : ILogListener
    {
        private readonly StreamWriter writer;

        internal DiskLogListener(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (writer) writer.WriteLine(eventArgs.ToString());
            if ((eventArgs.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) != 0) Console.Error.WriteLine(eventArgs);
        }

        public void Dispose() { lock (writer) writer.Dispose(); }
    }
}
