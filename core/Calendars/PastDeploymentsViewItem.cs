/*
 * Turns the executions the database returns for a date range and the view's scope into calendar
 * entries, each spanning the execution's start to end and carrying ids to link back to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>Deployments that have run: executions to an environment, from their start to their end.</summary>
    public sealed class PastDeploymentsViewItem : ViewItem
    {
        public override ViewItemType Type => ViewItemType.PastDeployments;

        public override IEnumerable<CalendarEntry> GetEntries(View configuration, DateRange range)
        {
            // A view with no scope reads as a scope of all nulls, so no filter applies.
            var scope = configuration.Scope ?? new Scope();
            // An unfinished execution (no end date) spans only its start instant; the title shows
            // the release number, else the build number.
            return from d in DB.CalendarViews_GetPastDeployments(range.Start, range.End, scope.ApplicationId, scope.PipelineName, scope.PipelineStageName, scope.EnvironmentId)
                   select new CalendarEntry(
                       configuration,
                       this.Type,
                       new DateRange(d.Start_Date, d.End_Date ?? d.Start_Date),
                       $"{d.Application_Name} {d.Release_Number ?? d.Build_Number} to {d.Environment_Name}")
                   {
                       ApplicationId = d.Application_Id,
                       ReleaseId = d.Release_Id,
                       BuildId = d.Build_Id,
                       ExecutionId = d.Execution_Id,
                       StatusCode = d.ExecutionStatus_Code
                   };
        }
    }
}
