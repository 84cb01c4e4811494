using System.Linq;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// The checks made when a build enters a stage: its issues, its unit tests, and variable values
    /// (lines of "$Name=value").
    /// </summary>
    public sealed class AutomatedChecks
    {
        public Issues Issues { get; set; } = new Issues();
        public UnitTestRequirements Tests { get; set; }
        public string Variables { get; set; }

        [JsonIgnore]
        public bool HasChecks => this.Issues.Closed || this.Issues.Statuses.Any() || this.Tests != UnitTestRequirements.None || !string.IsNullOrWhiteSpace(this.Variables);
        [JsonIgnore]
        public bool HasAutomatedChecks => this.HasChecks;
    }
}
