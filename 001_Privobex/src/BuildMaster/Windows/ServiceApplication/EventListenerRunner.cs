using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Every few seconds, turns the events that occurred since its last run into pending executions
    /// (mode E) of the active event listeners that wait for them; the execution dispatcher runs them.
    /// </summary>
    [DisplayName("Event Listener Dispatcher")]
    [Description("Creates executions of the event listeners whose events occurred.")]
    internal sealed class EventListenerRunner : Privobex.TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(10);

        protected override async Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            using (var db = new DB.Context(true))
            {
                var executionIds = await db.EventListeners_CreateExecutionsAsync().ConfigureAwait(false);
                db.CommitTransaction();

                if (executionIds.Count > 0)
                    this.LogDebug($"Created {executionIds.Count} event listener execution(s).");
            }
        }
    }
}
