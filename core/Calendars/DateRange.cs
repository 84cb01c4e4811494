using System;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>A span of time from <see cref="Start"/> up to, not including, <see cref="End"/>.</summary>
    public readonly struct DateRange
    {
        public DateRange(DateTime start, DateTime end)
        {
            this.Start = start;
            this.End = end < start ? start : end;
        }

        public DateTime Start { get; }
        public DateTime End { get; }

        /// <summary>The whole month, from its first day at midnight to the first day of the next.</summary>
        public static DateRange FromMonth(int year, int month)
        {
            var start = new DateTime(year, month, 1);
            return new DateRange(start, start.AddMonths(1));
        }

        /// <summary>Whether any part of the range falls on the day of <paramref name="date"/>; a range with no length counts on its start day.</summary>
        public bool OccursOnDate(DateTime date)
        {
            var dayStart = date.Date;
            var dayEnd = dayStart.AddDays(1);
            if (this.Start == this.End)
                return this.Start >= dayStart && this.Start < dayEnd;
            return this.Start < dayEnd && this.End > dayStart;
        }
    }
}
