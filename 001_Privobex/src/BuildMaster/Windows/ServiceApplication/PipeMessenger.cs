/*
 * Forwards log messages to the service's messenger clients, but only within one minute of the last
 * KeepAlive call. Until the first keep-alive, the default time makes every message too old, so
 * nothing is forwarded.
 */
using System;
using Privobex.BuildMaster.Messaging;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class PipeMessenger : IMessenger
    {
        private static readonly TimeSpan KeepAlivePeriod = new TimeSpan(0, 1, 0);
        private static DateTime lastKeepAliveTime;
        public static void KeepAlive()
        {
            lastKeepAliveTime = DateTime.UtcNow;
        }
        void IMessenger.Initialize()
        {
        }
        void IMessenger.Message(IMessage message)
        {
            // Messages are dropped once a full minute has passed since the last keep-alive, and
            // null messages are dropped as well.
            if (message == null || (DateTime.UtcNow - lastKeepAliveTime) >= KeepAlivePeriod)
                return;

            BuildMasterServiceMessengerServer.SendMessage(new ServiceLogMessage(message.Level, message.Message));
        }
        void IMessenger.Terminate()
        {
        }
    }
}
