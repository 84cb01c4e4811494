using System;
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Diagnostics
{
    /// <summary>
    /// Writes log messages to the database's log (LogMessages, shown by the Diagnostic Center):
    /// those at or above Diagnostics.MinimumLogLevel (Warning when it can't be read; the log page
    /// offers only the levels from that setting up). A message that can't be written (no
    /// database) is dropped, so logging never fails the caller.
    /// </summary>
    public sealed class DatabaseErrorMessenger : IMessenger
    {
        [ThreadStatic]
        private static bool writing;

        public void Initialize()
        {
        }

        public void Message(IMessage message)
        {
            if (message == null || writing)
                return;

            writing = true;
            try
            {
                int minimum;
                try
                {
                    minimum = BuildMasterConfig.Diagnostics.MinimumLogLevel;
                }
                catch (Exception)
                {
                    minimum = (int)MessageLevel.Warning;
                }

                if ((int)message.Level < minimum)
                    return;

                var details = message.Details ?? message.Exception?.ToString();
                DB.LogMessages_CreateMessage(
                    (int)message.Level,
                    message.Category,
                    message.Message ?? string.Empty,
                    details != null ? Encoding.UTF8.GetBytes(details) : null
                );
            }
            catch (Exception)
            {
            }
            finally
            {
                writing = false;
            }
        }

        public void Terminate()
        {
        }
    }
}
