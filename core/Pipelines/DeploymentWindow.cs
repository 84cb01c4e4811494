using System;
using Newtonsoft.Json;
using Privobex.Documentation;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// A time of day (server local time, from <see cref="StartTime"/> to <see cref="EndTime"/>,
    /// written as TimeSpans) on some week days (<see cref="Days"/>; null: any day) when deployments
    /// to a stage may start.
    /// </summary>
    public sealed class DeploymentWindow
    {
        public string[] Days { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }

        /// <summary>Today at the start time (local); null when none is set.</summary>
        [JsonIgnore]
        public DateTime? Start => ToToday(this.StartTime);
        /// <summary>Today at the end time (local); null when none is set.</summary>
        [JsonIgnore]
        public DateTime? End => ToToday(this.EndTime);

        public RichDescription GetDescription()
        {
            var days = this.Days == null || this.Days.Length == 0 ? "any day" : string.Join(", ", this.Days);
            return new RichDescription("Between ", new Hilite(FormatTime(this.Start)), " and ", new Hilite(FormatTime(this.End)), " on ", new Hilite(days));
        }

        private static DateTime? ToToday(string time) => TimeSpan.TryParse(time, out var t) ? DateTime.SpecifyKind(DateTime.Today.Add(t), DateTimeKind.Local) : (DateTime?)null;
        private static string FormatTime(DateTime? time) => time?.ToString("t") ?? "(not set)";
    }
}
