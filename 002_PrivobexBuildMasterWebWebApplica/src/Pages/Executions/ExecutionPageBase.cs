using System;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Executions
{
    /// <summary>
    /// A page about one execution (the ExecutionId query string argument); <see cref="ExecutionInfo"/>
    /// is read once, through <see cref="GetExecutionInfo"/>, and is null for an unknown execution.
    /// </summary>
    internal abstract class ExecutionPageBase : BuildMasterSimplePage
    {
        private BuildMasterExecutionInfo executionInfo;
        private bool executionInfoRead;

        [QueryStringArgument]
        public int ExecutionId { get; set; }

        public BuildMasterExecutionInfo ExecutionInfo
        {
            get
            {
                if (!this.executionInfoRead)
                {
                    this.executionInfo = this.GetExecutionInfo();
                    this.executionInfoRead = true;
                }
                return this.executionInfo;
            }
        }

        public abstract BuildMasterExecutionInfo GetExecutionInfo();

        /// <summary>A duration as "1h 2m 3s", "2m 3s" or "3s" (never negative).</summary>
        protected static string FormatTimeSpan(TimeSpan value)
        {
            if (value < TimeSpan.Zero)
                value = TimeSpan.Zero;
            if (value.TotalHours >= 1)
                return $"{(int)value.TotalHours}h {value.Minutes}m {value.Seconds}s";
            if (value.TotalMinutes >= 1)
                return $"{value.Minutes}m {value.Seconds}s";
            return $"{value.Seconds}s";
        }
    }
}
