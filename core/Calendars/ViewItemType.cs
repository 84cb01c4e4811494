using System;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>The kinds of items a calendar view shows.</summary>
    [Flags]
    public enum ViewItemType
    {
        None = 0,
        PastDeployments = 1,
        FutureDeployments = 2,
        GateWindows = 4,
        ReleaseTarget = 8
    }
}
