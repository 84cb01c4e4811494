/*
 * Turns the scheduled deployments the database returns for a view's date range and scope into
 * calendar entries, one per row, each a zero-length range at its start date so it shows on that
 * day only.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>Scheduled promotions of builds to a pipeline stage, on the day they are due.</summary>
    public sealed class FutureDeploymentsViewItem : ViewItem
    {
        public override ViewItemType Type => ViewItemType.FutureDeployments;

        public override IEnumerable<CalendarEntry> GetEntries(View configuration, DateRange range)
        {
            var scope = configuration.Scope ?? new Scope();
            // Each label names the application, then the release number or, lacking one, the build
            // number, then the target stage.
            return from d in DB.CalendarViews_GetScheduledDeployments(range.Start, range.End, scope.ApplicationId, scope.PipelineName, scope.PipelineStageName)
                   select new CalendarEntry(
                       configuration,
                       this.Type,
                       new DateRange(d.Start_Date, d.Start_Date),
                       $"{d.Application_Name} {d.Release_Number ?? d.Build_Number} to {d.PipelineStage_Name}")
                   {
                       ApplicationId = d.Application_Id,
                       ReleaseId = d.Release_Id,
                       BuildId = d.Build_Id
                   };
        }
    }
}
