/*
 * Stand-in for BepInEx's logging (BepInEx.Logging): named log sources raise events, and every
 * event of every registered source goes to every registered listener. Two listeners: the console
 * and a log file on disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) => (Data, Level, Source) = (data, level, source);

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        /// <summary>For example "[Info   :   JalneTix] Loaded."</summary>
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new SourceList();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        private static void Dispatch(object sender, LogEventArgs eventArgs)
        {
            ILogListener[] listeners;
            lock (Listeners) listeners = Listeners.ToArray();
            foreach (ILogListener listener in listeners) listener.LogEvent(sender, eventArgs);
        }

        /// <summary>Hooks each source's events up to the listeners while it is in the collection.</summary>
        private sealed class SourceList : Collection<ILogSource>
        {
            protected override void InsertItem(int index, ILogSource item) { base.InsertItem(index, item); item.LogEvent += Dispatch; }
            protected override void SetItem(int index, ILogSource item) { RemoveItem(index); InsertItem(index, item); }
            protected override void RemoveItem(int index) { this[index].LogEvent -= Dispatch; base.RemoveItem(index); }

            protected override void ClearItems() { foreach (ILogSource source in this) source.LogEvent -= Dispatch; base.ClearItems(); }
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every event of every level is written to standard output in this stub, whereas the
        /// BepInEx console listener drops levels that its configuration does not display.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.Out.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }

    /// <summary>Appends each event as a line to a file, flushed at once.</summary>
    public class DiskLogListener : ILogListener
    {
        private readonly StreamWriter writer;

        /// <summary>
        /// This stub always appends to the file, flushes each line at once and keeps every level.
        /// BepInEx's disk listener takes a level filter and an append choice in its constructor and
        /// by default starts a fresh file.
        /// </summary>
        public DiskLogListener(string localPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localPath)));
            writer = new StreamWriter(new FileStream(localPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs) { lock (writer) writer.WriteLine(eventArgs.ToString()); }
        public void Dispose() { lock (writer) writer.Dispose(); }
    }
}
