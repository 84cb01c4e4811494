using System;
using System.Collections.Generic;
using System.Threading;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Execution
{
    /// <summary>
    /// The log of a running execution: messages are buffered and written as entries of one log
    /// scope, a batch at a time (when the buffer fills, every second so that the running log shows
    /// them, on <see cref="Flush"/> and on dispose).
    /// <see cref="StatusCode"/> follows the worst level logged: S normal, W warning, E error.
    /// </summary>
    public sealed class BatchLogger : ILogger, IDisposable
    {
        private const int BatchSize = 100;
        private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(1);
        private readonly object syncLock = new object();
        private readonly object writeLock = new object();
        private readonly int executionId;
        private readonly int logScopeId;
        private readonly Timer timer;
        private List<IMessage> buffer = new List<IMessage>();
        private MessageLevel highestLevel = MessageLevel.Debug;

        public BatchLogger(int executionId, int logScopeId)
        {
            this.executionId = executionId;
            this.logScopeId = logScopeId;
            this.timer = new Timer(_ => this.TryFlush(), null, FlushInterval, FlushInterval);
        }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public string StatusCode
        {
            get
            {
                lock (this.syncLock)
                {
                    return this.highestLevel >= MessageLevel.Error ? ExecutionStatus.Error
                        : this.highestLevel >= MessageLevel.Warning ? ExecutionStatus.Warning
                        : ExecutionStatus.Normal;
                }
            }
        }

        public void Log(MessageLevel logLevel, string message)
        {
            var args = new LogMessageEventArgs(logLevel, message);
            bool full;
            lock (this.syncLock)
            {
                this.buffer.Add(args);
                if (logLevel > this.highestLevel)
                    this.highestLevel = logLevel;
                full = this.buffer.Count >= BatchSize;
            }

            this.MessageLogged?.Invoke(this, args);

            if (full)
                this.Flush();
        }

        /// <summary>
        /// Writes the buffered messages.
        /// </summary>
        public void Flush()
        {
            // one batch at a time, so that the entries are numbered in the order logged
            lock (this.writeLock)
            {
                List<IMessage> batch;
                lock (this.syncLock)
                {
                    if (this.buffer.Count == 0)
                        return;
                    batch = this.buffer;
                    this.buffer = new List<IMessage>();
                }

                using (var db = new DB.Context())
                {
                    WriteLogMessages(db, this.executionId, this.logScopeId, batch, null);
                }
            }
        }

        /// <summary>
        /// The timed flush, on a timer thread, where a failed write is not thrown (it would end the
        /// process); the buffer's own flushes and the one on dispose report failures.
        /// </summary>
        private void TryFlush()
        {
            try
            {
                this.Flush();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            this.timer.Dispose();
            this.Flush();
        }

        /// <summary>
        /// Writes the messages, in order, as entries of the execution's log scope; an entry is dated
        /// with its message's time, else <paramref name="date"/>, else now.
        /// </summary>
        public static void WriteLogMessages(DB.Context db, int executionId, int logScopeId, IEnumerable<IMessage> messages, DateTime? date)
        {
            if (db == null)
                throw new ArgumentNullException(nameof(db));
            if (messages == null)
                return;

            foreach (var message in messages)
            {
                var text = message.Message ?? string.Empty;
                if (!string.IsNullOrEmpty(message.Details))
                    text += Environment.NewLine + message.Details;

                db.Executions_AddLogEntry(
                    executionId,
                    logScopeId,
                    (int)message.Level,
                    PrivobexLib.UTF8Encoding.GetBytes(text),
                    (message as LogMessageEventArgs)?.DateTime ?? date ?? DateTime.UtcNow
                );
            }
        }
    }
}
