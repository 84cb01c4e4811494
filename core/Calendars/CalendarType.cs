namespace Privobex.BuildMaster.Calendars
{
    /// <summary>Who sees a calendar: its owner (P), a team's group (T), or everyone (G).</summary>
    public enum CalendarType
    {
        Personal,
        Team,
        Global,
        /// <summary>Calendars of an application or of a project (no stored calendar has these types).</summary>
        Application,
        Project
    }
}
