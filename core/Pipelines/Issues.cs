using System.Collections.Generic;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>The issue statuses a build's issues must have: all closed, or each open one in one of <see cref="Statuses"/>.</summary>
    public sealed class Issues
    {
        public bool Closed { get; set; }
        public IList<string> Statuses { get; set; } = new List<string>();
    }
}
