/*
 * Holds a year and month, checked by building a first-of-month date, and finds neighboring months
 * with date arithmetic.
 */
using System;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>A month of a year.</summary>
    public sealed class MonthInfo
    {
        public MonthInfo(int year, int month)
        {
            // Building the date checks the input: a month outside 1 to 12 throws
            // ArgumentOutOfRangeException.
            var first = new DateTime(year, month, 1);
            this.Year = first.Year;
            this.Month = first.Month;
        }

        public static MonthInfo Current => new MonthInfo(DateTime.Now.Year, DateTime.Now.Month);

        public int Year { get; }
        public int Month { get; }

        /// <summary>
        /// AddMonths carries the year, so January 2024 steps back to December 2023.
        /// </summary>
        public MonthInfo Previous => FromDate(new DateTime(this.Year, this.Month, 1).AddMonths(-1));
        public MonthInfo Next => FromDate(new DateTime(this.Year, this.Month, 1).AddMonths(1));

        /// <summary>The month as the calendar heading shows it, such as "March 2024".</summary>
        public override string ToString() => new DateTime(this.Year, this.Month, 1).ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

        private static MonthInfo FromDate(DateTime date) => new MonthInfo(date.Year, date.Month);
    }
}
