using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>
    /// The deployment windows of pipeline stage gates. Pipelines here keep no deployment windows
    /// on their gates, so there are no entries of this kind.
    /// </summary>
    public sealed class GateWindowsViewItem : ViewItem
    {
        public override ViewItemType Type => ViewItemType.GateWindows;

        public override IEnumerable<CalendarEntry> GetEntries(View configuration, DateRange range) => Enumerable.Empty<CalendarEntry>();
    }
}
