using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Owlcat.Runtime.Core.Logging;

namespace Core.Console
{
    /// <summary>
    /// Buffers log entries for the REST console. At most MaxMessageBuffer entries are kept and the
    /// oldest are dropped first.
    /// </summary>
    internal class ConsoleLogSink : ILogSink
    {
        private const int MaxMessageBuffer = 10000;

        private readonly Queue<LogEntry> _entries = new Queue<LogEntry>();

        private static volatile int _idx;

        private Guid _lastConsoleGuid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Log(LogInfo logInfo)
        {
            // The counter is static and is taken outside the lock, so indices are unique across
            // all sinks. Under contention, entries can be queued out of index order.
            int index = Interlocked.Increment(ref _idx);
            lock (_entries)
            {
                _entries.Enqueue(new LogEntry(index, logInfo));
                while (_entries.Count > MaxMessageBuffer)
                    _entries.Dequeue();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LogEntry[] Poll(Guid consoleGuid)
        {
            lock (_entries)
            {
                // A new console guid gets the whole backlog without clearing it, so a reconnecting
                // client sees history. Later polls with the same guid drain the queue.
                if (_lastConsoleGuid != consoleGuid)
                {
                    _lastConsoleGuid = consoleGuid;
                    return _entries.ToArray();
                }

                LogEntry[] result = _entries.ToArray();
                _entries.Clear();
                return result;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Destroy()
        {
            lock (_entries)
                _entries.Clear();
        }
    }
}
