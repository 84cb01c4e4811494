using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Execution
{
    /// <summary>
    /// What a running execution is doing, as the service reports it to the web application: its
    /// root thread's operation, or null when it has no live executer thread.
    /// </summary>
    [Serializable]
    public sealed class ActiveExecutionStatus
    {
        public ActiveExecutionStatus(OperationStatus rootOperation)
        {
            this.RootOperation = rootOperation;
        }

        public OperationStatus RootOperation { get; }
    }

    /// <summary>
    /// One executer thread's current statement, with HTML descriptions, and its background threads.
    /// </summary>
    [Serializable]
    public sealed class OperationStatus
    {
        public OperationStatus(string shortDescription, string longDescription, int? percentComplete, IEnumerable<OperationStatus> backgroundThreads, OperationProgress currentStatementProgress, string asyncTitle)
        {
            this.ShortDescription = shortDescription;
            this.LongDescription = longDescription;
            this.PercentComplete = percentComplete;
            this.BackgroundThreads = backgroundThreads?.ToArray() ?? new OperationStatus[0];
            this.CurrentStatementProgress = currentStatementProgress;
            this.AsyncTitle = asyncTitle;
        }

        public string ShortDescription { get; }
        public string LongDescription { get; }
        public int? PercentComplete { get; }
        public OperationStatus[] BackgroundThreads { get; }
        public OperationProgress CurrentStatementProgress { get; }
        public string AsyncTitle { get; }
    }
}
