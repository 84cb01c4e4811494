/*
 * Links an execution to the retention policy it ran, if any, and records whether it was a
 * simulation.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class RetentionPolicyExecutions
    {
        public int Execution_Id { get; set; }
        public int? RetentionPolicy_Id { get; set; }
        public bool Simulation_Indicator { get; set; }
    }
}
