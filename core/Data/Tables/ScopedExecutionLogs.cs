/*
 * Holds one scope of an execution's log with its name as bytes, start and end dates, and highest
 * entry level. It is nested under a parent scope when Parent_Scope_Sequence is set.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ScopedExecutionLogs
    {
        public int Execution_Id { get; set; }
        public int Scope_Sequence { get; set; }
        public int? Parent_Scope_Sequence { get; set; }
        public byte[] Scope_Name { get; set; }
        public DateTime Start_Date { get; set; }
        public DateTime? End_Date { get; set; }
        public int? HighestLogEntry_Level { get; set; }
    }
}
