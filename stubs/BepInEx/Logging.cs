// Stands in for the loader's log: ManualLogSource writing "[Level:Source] text" lines to the console and to a list the host reads.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        static readonly List<string> lines = new List<string>();
        /// <summary>Raised for every line written, from any source.</summary>
        public static event Action<string> Written;
        /// <summary>A copy of every line written so far.</summary>
        public static string[] Lines { get { lock (lines) return lines.ToArray(); } }
        public static void ClearLines() { lock (lines) lines.Clear(); }

        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            var line = $"[{level}:{SourceName}] {data}";
            lock (lines) { lines.Add(line); Console.WriteLine(line); }
            Written?.Invoke(line);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
