using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Pipelines;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>Whether now is within one of a stage's deployment windows (always, when it has none).</summary>
    public sealed class DeploymentWindowStatus
    {
        internal DeploymentWindowStatus(IEnumerable<DeploymentWindow> windows, DateTime now)
        {
            this.Windows = (windows ?? Enumerable.Empty<DeploymentWindow>()).ToList();
            this.IsEligible = this.Windows.Count == 0 || this.Windows.Any(w => Contains(w, now));
        }

        public List<DeploymentWindow> Windows { get; }
        public bool IsEligible { get; }

        private static bool Contains(DeploymentWindow window, DateTime now)
        {
            if (window.Days != null && window.Days.Length > 0
                && !window.Days.Any(d => !string.IsNullOrEmpty(d) && now.DayOfWeek.ToString().StartsWith(d.Trim(), StringComparison.OrdinalIgnoreCase)))
                return false;

            var start = window.Start?.TimeOfDay ?? TimeSpan.Zero;
            var end = window.End?.TimeOfDay ?? TimeSpan.FromDays(1);
            var time = now.TimeOfDay;
            // A window whose end is before its start runs past midnight.
            return start <= end ? time >= start && time <= end : time >= start || time <= end;
        }
    }
}
