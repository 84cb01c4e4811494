using System;
using System.Collections.Generic;
using Privobex.BuildMaster.Data.Domains;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Execution
{
    /// <summary>
    /// Collects messages before an execution has a log of its own; they are written later (see
    /// <see cref="BatchLogger.WriteLogMessages"/>). <see cref="StatusCode"/> follows the worst level
    /// logged: S normal, W warning, E error.
    /// </summary>
    public sealed class ProvisionalLogger : ILogger
    {
        private readonly List<IMessage> messages = new List<IMessage>();
        private MessageLevel highestLevel = MessageLevel.Debug;

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public IReadOnlyList<IMessage> Messages => this.messages;

        public string StatusCode => this.highestLevel >= MessageLevel.Error ? ExecutionStatus.Error
            : this.highestLevel >= MessageLevel.Warning ? ExecutionStatus.Warning
            : ExecutionStatus.Normal;

        public void Log(MessageLevel logLevel, string message)
        {
            var args = new LogMessageEventArgs(logLevel, message);
            this.messages.Add(args);
            if (logLevel > this.highestLevel)
                this.highestLevel = logLevel;
            this.MessageLogged?.Invoke(this, args);
        }
    }
}
