using System;

namespace Privobex.BuildMaster.Extensibility.RepositoryMonitors
{
    /// <summary>How the pages present a repository monitor type.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class RepositoryMonitorPropertiesAttribute : Attribute
    {
        /// <summary>The monitor runs on a schedule and is shown to users as a scheduled job.</summary>
        public bool UseScheduleUI { get; set; }
    }
}
