using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Owlcat.Runtime.Core.Logging;

namespace Core.Console
{
    public readonly struct LogEntry
    {
        #pragma warning disable CS0649

        public readonly int Index;
        public readonly TimeSpan Timestamp;
        public readonly LogSeverity Level;
        public readonly string Channel;
        public readonly string Message;
        public readonly string StackTrace;

        #pragma warning restore CS0649

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LogEntry(int idx, LogInfo entry)
        {
            Index = idx;
            Timestamp = entry.Timestamp;
            Level = entry.Severity;
            Channel = entry.Channel;
            Message = entry.Message;
            // Stack frames are joined into one newline-separated string. A null or empty trace
            // stores null.
            if (entry.StackTrace is { Length: > 0 })
                StackTrace = string.Join(Environment.NewLine, entry.StackTrace.Select(v => v.Text));
            else
                StackTrace = null;
        }

        /// <summary>
        /// Builds an entry for a local message: index 0, the current time of day and Log severity.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LogEntry(string message) : this(0, new LogInfo(DateTime.Now.TimeOfDay, LogSeverity.Log,
            "NightingaleLight", message, default)) { }
    }
}
