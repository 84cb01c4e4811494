/*
 * Links a stored view configuration, held as text, to a calendar by id.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class CalendarViews
    {
        public int CalendarView_Id { get; set; }
        public int Calendar_Id { get; set; }
        public string CalendarView_Configuration { get; set; }
    }
}
