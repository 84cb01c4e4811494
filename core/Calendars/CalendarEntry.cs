namespace Privobex.BuildMaster.Calendars
{
    /// <summary>One thing shown on a calendar: its time span, its text and what it is about.</summary>
    public sealed class CalendarEntry
    {
        public CalendarEntry(View view, ViewItemType itemType, DateRange dateRange, string text)
        {
            this.View = view;
            this.ItemType = itemType;
            this.DateRange = dateRange;
            this.Text = text;
        }

        public View View { get; }
        public ViewItemType ItemType { get; }
        public DateRange DateRange { get; }
        public string Text { get; }

        public int? ApplicationId { get; set; }
        public int? ReleaseId { get; set; }
        public int? BuildId { get; set; }
        public int? ExecutionId { get; set; }
        /// <summary>The execution's status code (S, W, E) for past deployments.</summary>
        public string StatusCode { get; set; }
    }
}
