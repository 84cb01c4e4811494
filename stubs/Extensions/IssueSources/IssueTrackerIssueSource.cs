// Stand-in for the issue sources of the outside issue-tracker extensions: a project of an external
// issue tracker, reached through the source's secure resource. Trackers are servers this program can't
// reach, so a refresh of such a source finds no issues; the check is recorded on the source (see
// IssueSourceExecution).
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.IssueSources;

namespace Privobex.Extensions.IssueSources
{
    [DisplayName("Issue Tracker")]
    [Description("The issues of a project in an external issue tracker (stand-in: no tracker can be reached, so none are found).")]
    public sealed class IssueTrackerIssueSource : IssueSource
    {
        [DisplayName("Project")]
        [Description("The tracker's project whose issues are pulled.")]
        public string ProjectName { get; set; }

        public override RichDescription GetDescription() => new RichDescription("Issues of project ", new Hilite(this.ProjectName ?? "(none)"));
    }
}
