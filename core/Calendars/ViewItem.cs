using System.Collections.Generic;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>A kind of entry that a calendar view shows.</summary>
    public abstract class ViewItem
    {
        public abstract ViewItemType Type { get; }

        /// <summary>The entries of this kind within the view's scope that fall in <paramref name="range"/>.</summary>
        public abstract IEnumerable<CalendarEntry> GetEntries(View configuration, DateRange range);
    }
}
