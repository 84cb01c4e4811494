using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>CalendarType_Code: P personal (Principal_Name a user), T team (a group), G global.</summary>
    public sealed class Calendars
    {
        public int Calendar_Id { get; set; }
        public string Calendar_Name { get; set; }
        public string CalendarType_Code { get; set; }
        public string Principal_Name { get; set; }
        public string ModifiedBy_User_Name { get; set; }
        public DateTime ModifiedOn_Date { get; set; }
    }
}
