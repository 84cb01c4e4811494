using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Privobex.BuildMaster.Messaging;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.ServiceMessaging;
using Privobex.WindowsServices;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// Restart Service (the service status page, the proxy save, an extension install): the service
    /// stops and starts again, and its background runners are scheduled again.
    /// </summary>
    [Collection("Database")]
    public sealed class ServiceRestartTests
    {
        public ServiceRestartTests(TestDatabase database)
        {
        }

        [Fact]
        public void RestartThroughTheMessengerSchedulesTheRunnersAgain()
        {
            var service = (PrivobexService)typeof(Program).Assembly
                .GetType("Privobex.BuildMaster.Windows.ServiceApplication.BuildMasterService", true)
                .GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                .GetValue(null);

            service.Start();
            try
            {
                using (var client = ServiceMessenger.CreateClient(SharedConfig.MessengerEndpoint, MessengerConfig.GetKey))
                {
                    // Answered once the service has stopped (its messenger closes the connection) or
                    // has failed to start again (the messenger answers the error).
                    TrySend<object>(client, new RestartServiceMessage());

                    Func<TaskRunnerStatus, bool> updateCheckerScheduled = s => s.TaskRunnerName == "Update Checker" && s.NextRunTime != null;
                    var status = new TaskRunnerStatus[0];
                    for (var end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end && !status.Any(updateCheckerScheduled); Thread.Sleep(200))
                        status = TrySend<TaskRunnerStatus[]>(client, new GetExecuterStatusMessage()) ?? status;

                    Assert.Contains(status, s => updateCheckerScheduled(s));
                }
            }
            finally
            {
                service.Stop();
            }
        }

        private static T TrySend<T>(ServiceMessenger client, ServiceMessage message) where T : class
        {
            try
            {
                return client.SendMessageWithResponse<T>(message);
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is InvalidOperationException)
            {
                return null;
            }
        }
    }
}
