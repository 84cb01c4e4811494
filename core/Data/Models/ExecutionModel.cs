using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data.Models
{
    /// <summary>
    /// What the execution in progress page shows of an execution (and of each execution related to
    /// it) on each update: its state and the log entries written since the last update.
    /// </summary>
    public sealed class ExecutionModel
    {
        public int Id { get; private set; }
        public Executions_Related Execution { get; private set; }
        public string Title { get; private set; }
        /// <summary>P pending, X executing, C completed.</summary>
        public string RunState { get; private set; }
        /// <summary>S normal, W warning, E error; null until completed.</summary>
        public string Status { get; private set; }
        /// <summary>True when the execution waits or runs but the BuildMaster service does not answer.</summary>
        public bool ServiceError { get; private set; }
        public List<LogEntryModel> LogEntries { get; private set; }
        /// <summary>The sequence to ask for on the next update.</summary>
        public int NextLogSequence { get; private set; }

        /// <summary>
        /// The execution and those related to it, each with its log entries from <paramref name="nextLogSequence"/>
        /// on (debug entries only when <paramref name="showDebug"/>).
        /// </summary>
        public static async Task<IList<ExecutionModel>> GetModelsAsync(int executionId, int nextLogSequence, bool showDebug)
        {
            var executions = await DB.Executions_GetExecutionAndRelatedAsync(executionId).ConfigureAwait(false);
            bool? serviceRunning = null;
            var models = new List<ExecutionModel>(executions.Count);
            foreach (var e in executions)
            {
                // the sequence given is the requested execution's; the related ones are sent whole
                int fromSequence = e.Execution_Id == executionId ? nextLogSequence : 0;
                var entries = (await DB.Executions_GetLogEntriesAsync(e.Execution_Id, null, showDebug).ConfigureAwait(false))
                    .Where(l => l.LogEntry_Sequence >= fromSequence)
                    .Select(l => new LogEntryModel(l))
                    .ToList();

                if (e.ExecutionRunState_Code != "C" && serviceRunning == null)
                    serviceRunning = (await BuildMasterServiceMessenger.GetStatusAsync().ConfigureAwait(false)).Status == ExtendedServiceStatus.Running;

                models.Add(new ExecutionModel
                {
                    Id = e.Execution_Id,
                    Execution = e,
                    Title = GetTitle(e),
                    RunState = e.ExecutionRunState_Code,
                    Status = e.ExecutionStatus_Code,
                    ServiceError = e.ExecutionRunState_Code != "C" && serviceRunning == false,
                    LogEntries = entries,
                    NextLogSequence = entries.Count > 0 ? entries.Max(l => l.Sequence) + 1 : fromSequence
                });
            }

            return models;
        }

        private static string GetTitle(Executions_Related e)
        {
            switch (e.ExecutionMode_Code)
            {
                case "S":
                    return "Stage: " + e.PipelineStage_Name;
                case "B":
                    return $"Target: {e.PipelineStageTarget_Index + 1}. {e.Plan_Name}";
                case "M":
                    return e.ExecutionType_Name ?? ("Execution #" + e.Execution_Id);
                default:
                    return "Execution #" + e.Execution_Id;
            }
        }

        public sealed class LogEntryModel
        {
            public LogEntryModel(ScopedExecutionLogEntries entry)
            {
                this.Sequence = entry.LogEntry_Sequence;
                this.ScopeSequence = entry.Scope_Sequence;
                this.Level = entry.LogEntry_Level;
                this.Text = PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text ?? new byte[0]);
                this.Date = entry.LogEntry_Date;
            }

            public int Sequence { get; }
            public int ScopeSequence { get; }
            public int Level { get; }
            public string Text { get; }
            public DateTime Date { get; }
        }
    }
}
