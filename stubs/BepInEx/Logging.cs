// Stand-in for BepInEx's logging (ManualLogSource, Logger.Listeners, LogEventArgs, LogLevel): every line goes to each listener.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        internal static void Dispatch(object sender, LogEventArgs e)
        {
            // A copy, so a listener may add or remove listeners while it is told.
            foreach (ILogListener l in new List<ILogListener>(Listeners)) l.LogEvent(sender, e);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Dispatch(this, new LogEventArgs(data, level, this));

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>Writes each line to the console as "[Level  :Source] text"; the host adds it to Logger.Listeners.</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) =>
            Console.WriteLine("[" + e.Level.ToString().PadRight(7) + ":" + e.Source?.SourceName + "] " + e.Data);

        public void Dispose() { }
    }
}
