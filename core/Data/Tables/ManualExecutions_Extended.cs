/*
 * Adds an execution type name and its configuration text to the shared execution columns.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ManualExecutions_Extended : Executions_Extended
    {
        public string ExecutionType_Name { get; set; }
        public string ManualExecution_Configuration { get; set; }
    }
}
