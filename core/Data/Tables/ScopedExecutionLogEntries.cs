/*
 * Holds one log entry of an execution, placed by scope and entry sequence, with a level, a date
 * and its text as raw bytes.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ScopedExecutionLogEntries
    {
        public int Execution_Id { get; set; }
        public int Scope_Sequence { get; set; }
        public int LogEntry_Sequence { get; set; }
        public int LogEntry_Level { get; set; }
        public byte[] LogEntry_Text { get; set; }
        public DateTime LogEntry_Date { get; set; }
    }
}
