// Stand-in for the OtterScript execution engine (outside library): status types of the executer.
// See README.md "Stand-ins".
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine.Executer
{
    /// <summary>
    /// The outcome of running a script: the highest level that was logged (Warning or Error), or
    /// Error when a statement failed.
    /// </summary>
    public enum ExecuterStatus
    {
        Normal = 0,
        Warning = 1,
        Error = 2
    }

    /// <summary>
    /// Progress that a running operation reports.
    /// </summary>
    public sealed class OperationProgress
    {
        public OperationProgress(int? percent, string message = null)
        {
            this.Percent = percent;
            this.Message = message;
        }

        public int? Percent { get; }
        public string Message { get; }

        public override string ToString() => this.Percent == null ? this.Message : $"{this.Percent}% {this.Message}".Trim();
    }

    /// <summary>
    /// A snapshot of an executer thread: the statement it runs and its background (with async) threads.
    /// </summary>
    public sealed class ExecuterThreadStatus
    {
        public ExecuterThreadStatus(Statement currentStatement, int? percentComplete, IEnumerable<ExecuterThreadStatus> backgroundThreads, OperationProgress currentStatementProgress, string asyncTitle)
        {
            this.CurrentStatement = currentStatement;
            this.PercentComplete = percentComplete;
            this.BackgroundThreads = (backgroundThreads ?? Enumerable.Empty<ExecuterThreadStatus>()).ToList().AsReadOnly();
            this.CurrentStatementProgress = currentStatementProgress;
            this.AsyncTitle = asyncTitle;
        }

        public Statement CurrentStatement { get; }
        public int? PercentComplete { get; }
        public IReadOnlyList<ExecuterThreadStatus> BackgroundThreads { get; }
        public OperationProgress CurrentStatementProgress { get; }
        public string AsyncTitle { get; }
    }
}
