/*
 * Makes a calendar entry for each release target the database returns within the range, filtered
 * only by the scope's application and pipeline.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>Releases' target dates and named target date ranges.</summary>
    public sealed class ReleaseTargetViewItem : ViewItem
    {
        public override ViewItemType Type => ViewItemType.ReleaseTarget;

        public override IEnumerable<CalendarEntry> GetEntries(View configuration, DateRange range)
        {
            var scope = configuration.Scope ?? new Scope();
            // With no target name the title would end in a space, which TrimEnd drops: "App 1.2 "
            // becomes "App 1.2"; a target with no end date covers a single instant.
            return from d in DB.CalendarViews_GetReleaseTargets(range.Start, range.End, scope.ApplicationId, scope.PipelineName)
                   select new CalendarEntry(
                       configuration,
                       this.Type,
                       new DateRange(d.Start_Date, d.End_Date ?? d.Start_Date),
                       $"{d.Application_Name} {d.Release_Number} {d.Target_Name}".TrimEnd())
                   {
                       ApplicationId = d.Application_Id,
                       ReleaseId = d.Release_Id
                   };
        }
    }
}
