/*
 * Tests scheduled job monitors run by the repository monitor runner, created through
 * DeploymentTests.CreateRunner and driven one pass at a time with RunOnceAsync. Each monitor is
 * saved with its settings serialized to XML. After a pass, the monitor's last check text is read
 * to find the id of the execution it queued. The tests cover queuing a job's script once per
 * interval, and a job whose script cannot be found failing with its own message while another job
 * still queues. They also cover a job without a script creating a build of its application's
 * release.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>Scheduled jobs: the repository monitor runner runs them on their schedule.</summary>
    [Collection("Database")]
    public sealed class ScheduledJobTests
    {
        public ScheduledJobTests(TestDatabase database)
        {
        }

        [Fact]
        public async Task Runner_QueuesTheJobsScript_OncePerInterval()
        {
            var name = "Job " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Saved with a 60-minute interval and JobScript, the plan name the queued execution
            // must carry.
            int monitorId = DB.RepositoryMonitors_CreateOrUpdateRepositoryMonitor(null, name, new ScheduledJobMonitor { IntervalMinutes = 60 }.SerializeToPersistedObjectXml(), null, null, "JobScript", true);
            var runner = DeploymentTests.CreateRunner("RepositoryMonitorRunner");

            await runner.RunOnceAsync();
            var result = DB.RepositoryMonitors_GetRepositoryMonitor(monitorId).RepositoryMonitors_Extended.Single().LastCheck_Result_Text;
            // The first run of digits in the last check text is taken as the execution id. A null
            // text gives an empty match, so int.Parse throws and the test fails.
            var execution = await DB.Executions_GetBuildTriggerExecutionAsync(int.Parse(Regex.Match(result ?? "", @"\d+").Value));
            Assert.Equal(monitorId, execution.RepositoryMonitor_Id);
            Assert.Equal("JobScript", execution.Plan_Name);
            // No dispatcher has run yet, so the execution must still be in run state P.
            Assert.Equal("P", execution.ExecutionRunState_Code);

            // not due again within its interval
            await runner.RunOnceAsync();
            // A second pass within the hour must leave the last check text unchanged, so nothing
            // new was queued.
            Assert.Equal(result, DB.RepositoryMonitors_GetRepositoryMonitor(monitorId).RepositoryMonitors_Extended.Single().LastCheck_Result_Text);
        }
    
        [Fact]
        public async Task JobWithA60CharacterScriptName_FailsWithItsOwnMessage_AndTheNextJobStillRuns()
        {
            // Six letters plus 54 x characters make a 60-character script name.
            var script = "Script" + new string('x', 54);
            var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            int longId = DB.RepositoryMonitors_CreateOrUpdateRepositoryMonitor(null, "Long " + suffix, new ScheduledJobMonitor { IntervalMinutes = 60 }.SerializeToPersistedObjectXml(), null, null, script, true);
            int nextId = DB.RepositoryMonitors_CreateOrUpdateRepositoryMonitor(null, "Next " + suffix, new ScheduledJobMonitor { IntervalMinutes = 60 }.SerializeToPersistedObjectXml(), null, null, "JobScript", true);

            await DeploymentTests.CreateRunner("RepositoryMonitorRunner").RunOnceAsync();
            string LastCheck(int id) => DB.RepositoryMonitors_GetRepositoryMonitor(id).RepositoryMonitors_Extended.Single().LastCheck_Result_Text;
            int executionId = int.Parse(Regex.Match(LastCheck(longId) ?? "", @"\d+").Value);
            await DeploymentTests.RunDispatcherAsync(executionId);

            // The long job's log must report that its script was not found, by its full name; the
            // other job must still have been queued in the same pass.
            Assert.Contains(DB.Executions_GetLogEntries(executionId), e => PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text).Contains($"Could not find \"{script}\""));
            Assert.Matches(@"Execution \d+ queued\.", LastCheck(nextId));
        }

        [Fact]
        public async Task JobWithoutScript_CreatesABuildOfItsApplication()
        {
            var name = "Job " + Guid.NewGuid().ToString("N").Substring(0, 8);
            int applicationId = DB.Applications_CreateApplication(name, null, null, null, "Admin", null, "Admin", null, null, null, null, null).Value;
            DB.Releases_CreateOrUpdateRelease(applicationId, "1.0", null);
            // A one-minute interval and no script; with release 1.0 present, the job's run must
            // produce exactly one build of that release.
            DB.RepositoryMonitors_CreateOrUpdateRepositoryMonitor(null, name, new ScheduledJobMonitor { IntervalMinutes = 1 }.SerializeToPersistedObjectXml(), applicationId, null, null, true);
            var runner = DeploymentTests.CreateRunner("RepositoryMonitorRunner");

            await runner.RunOnceAsync();
            // The new application has exactly one execution, the one this job created.
            var execution = DB.Executions_GetExecutions().Single(e => e.Application_Id == applicationId);
            await DeploymentTests.RunDispatcherAsync(execution.Execution_Id);

            // The dispatched execution must end with the Normal status.
            Assert.Equal(Data.Domains.ExecutionStatus.Normal, DB.Executions_GetExecution(execution.Execution_Id).ExecutionStatus_Code);
            Assert.Equal("1.0", Assert.Single(DB.Builds_GetBuildsSlim(applicationId)).Release_Number);
        }
    }
}
