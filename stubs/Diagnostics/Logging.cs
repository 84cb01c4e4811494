// Replacement for the outside Privobex.Diagnostics logging library: the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Diagnostics
{
    public enum MessageLevel
    {
        Debug = 0,
        Information = 10,
        Warning = 20,
        Error = 30
    }

    public interface IMessage
    {
        MessageLevel Level { get; }
        string Message { get; }
        string Category { get; }
        string Details { get; }
        Exception Exception { get; }
    }

    public interface IMessenger
    {
        void Initialize();
        void Message(IMessage message);
        void Terminate();
    }

    public interface ILogger
    {
        event EventHandler<LogMessageEventArgs> MessageLogged;
        void Log(MessageLevel logLevel, string message);
    }

    public class LogMessageEventArgs : EventArgs, IMessage
    {
        public LogMessageEventArgs(MessageLevel level, string message, string category = null, string details = null, Exception exception = null)
        {
            this.Level = level;
            this.Message = message;
            this.Category = category;
            this.Details = details;
            this.Exception = exception;
        }

        public MessageLevel Level { get; }
        public string Message { get; }
        public string Category { get; }
        public string Details { get; }
        public Exception Exception { get; }
        public DateTime DateTime { get; } = DateTime.UtcNow;
        public override string ToString() => this.Message;
    }

    public static class LoggerExtensions
    {
        public static void LogDebug(this ILogger logger, string message) => logger.Log(MessageLevel.Debug, message);
        public static void LogInformation(this ILogger logger, string message) => logger.Log(MessageLevel.Information, message);
        public static void LogWarning(this ILogger logger, string message) => logger.Log(MessageLevel.Warning, message);
        public static void LogError(this ILogger logger, string message) => logger.Log(MessageLevel.Error, message);
    }

    /// <summary>
    /// The process-wide log: every message goes to each registered messenger.
    /// </summary>
    public static class Logger
    {
        private static readonly object syncLock = new object();
        private static List<IMessenger> messengers = new List<IMessenger>();

        public static bool TryAddMessenger<TMessenger>() where TMessenger : IMessenger, new()
        {
            lock (syncLock)
            {
                if (messengers.Any(m => m is TMessenger))
                    return false;

                var messenger = new TMessenger();
                messenger.Initialize();
                messengers = new List<IMessenger>(messengers) { messenger };
                return true;
            }
        }

        public static void ClearMessengers()
        {
            List<IMessenger> old;
            lock (syncLock)
            {
                old = messengers;
                messengers = new List<IMessenger>();
            }

            foreach (var m in old)
            {
                try { m.Terminate(); } catch { }
            }
        }

        public static void Log(IMessage message)
        {
            if (message == null)
                return;

            foreach (var m in messengers)
            {
                try { m.Message(message); } catch { }
            }
        }

        public static void Log(MessageLevel level, string message, string category = null, string details = null, Exception exception = null)
        {
            Log(new LogMessageEventArgs(level, message, category, details, exception));
        }

        public static void Debug(string message) => Log(MessageLevel.Debug, message);
        public static void Information(string message) => Log(MessageLevel.Information, message);
        public static void Warning(string message) => Log(MessageLevel.Warning, message);
        public static void Error(string message) => Log(MessageLevel.Error, message);
        public static void Error(string message, Exception ex) => Log(MessageLevel.Error, message, null, ex?.ToString(), ex);
        public static void Error(string message, string category, string details, Exception ex = null) => Log(MessageLevel.Error, message, category, details, ex);
    }

    /// <summary>
    /// Writes each message to the console.
    /// </summary>
    public sealed class ConsoleMessenger : IMessenger
    {
        public void Initialize()
        {
        }
        public void Message(IMessage message)
        {
            var text = $"{DateTime.Now:HH:mm:ss} {message.Level}: {message.Message}";
            if (message.Level >= MessageLevel.Warning)
                Console.Error.WriteLine(text);
            else
                Console.WriteLine(text);
        }
        public void Terminate()
        {
        }
    }
}
