/*
 * Provides an ILogger whose members do nothing, so every logged message is discarded.
 */
using System;
using Privobex.Diagnostics;

namespace Privobex.Extensions.Operations.ProGet
{
    /// <summary>
    /// Used to suppress logging.
    /// </summary>
    internal sealed class NullLogger : ILogger
    {
        /// <summary>
        /// Never raised here, so handlers receive nothing.
        /// </summary>
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        /// <summary>
        /// Ignores both arguments.
        /// </summary>
        public void Log(MessageLevel logLevel, string message)
        {
        }
    }
}
