// Stand-in for the engine runtime's logging library (Owlcat.Runtime.Core.Logging), which no registry serves:
// only the members that this project calls. SimpleLog.Log writes the line to standard output and hands it to every sink added.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Owlcat.Runtime.Core.Logging
{
    public enum LogSeverity
    {
        Log
    }

    public readonly struct LogStackFrame
    {
        public readonly string Text;

        public LogStackFrame(string text)
        {
            Text = text;
        }
    }

    public readonly struct LogInfo
    {
        public readonly TimeSpan Timestamp;
        public readonly LogSeverity Severity;
        public readonly string Channel;
        public readonly string Message;
        public readonly LogStackFrame[] StackTrace;

        public LogInfo(TimeSpan timestamp, LogSeverity severity, string channel, string message, LogStackFrame[] stackTrace)
        {
            Timestamp = timestamp;
            Severity = severity;
            Channel = channel;
            Message = message;
            StackTrace = stackTrace;
        }
    }

    public interface ILogSink
    {
        void Log(LogInfo logInfo);
    }

    public static class LogChannelFactory
    {
        private static readonly List<ILogSink> Sinks = new List<ILogSink>();

        public static void AddLogSink(ILogSink sink)
        {
            lock (Sinks)
                Sinks.Add(sink);
        }

        internal static ILogSink[] GetSinks()
        {
            lock (Sinks)
                return Sinks.ToArray();
        }
    }

    public static class SimpleLog
    {
        public static void Log(string message, string channel)
        {
            Console.WriteLine($"[{channel}] {message}");
            var frames = new StackTrace(1, true).ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => new LogStackFrame(line.Trim())).ToArray();
            var info = new LogInfo(DateTime.Now.TimeOfDay, LogSeverity.Log, channel, message, frames);
            foreach (var sink in LogChannelFactory.GetSinks())
                sink.Log(info);
        }
    }
}
