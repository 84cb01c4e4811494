// Stand-in: issue trackers are servers this program can't reach, so pulling
// issues from an issue source finds nothing; the attempt is logged.
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Issues
{
    /// <summary>
    /// Pulls the issues of an issue source, for an application and release when given.
    /// </summary>
    public class IssueSourceExecution : GeneralExecutions.GeneralExecution
    {
        public int? IssueSourceId { get; set; }
        public int? ApplicationId { get; set; }
        public int? ReleaseId { get; set; }

        public Task ExecuteAsync()
        {
            var message = $"Issue source {this.IssueSourceId?.ToString() ?? "(none)"} (application {this.ApplicationId?.ToString() ?? "any"}, release {this.ReleaseId?.ToString() ?? "any"}): no issue tracker server can be reached; no issues found.";
            Logger.Log(MessageLevel.Warning, message, "Issues");
            // the pull is recorded on the sources, with what it found, for the pages that wait for it
            return Data.DB.IssueSources_RecordPullAsync(this.IssueSourceId, this.ApplicationId, "No issue tracker server can be reached.");
        }
    }
}
