/*
 * Summarizes one test group's counts for an execution, with its application, release, build and
 * stage, and exposes the build through IBuildData.
 */
using System;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class BuildTestResults_TestGroupResults : IBuildData
    {
        public int Execution_Id { get; set; }
        public DateTime ExecutionStart_Date { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        /// <summary>
        /// Non-nullable here, unlike in BuildTestResults_Extended, and this public int property is
        /// what satisfies IBuildData's Build_Id.
        /// </summary>
        public int Build_Id { get; set; }
        public string Build_Number { get; set; }
        public string PipelineStage_Name { get; set; }
        public string Group_Name { get; set; }
        /// <summary>
        /// The four counts are nullable, and nothing here checks that passed, failed and
        /// inconclusive add up to the total.
        /// </summary>
        public int? Total_Tests { get; set; }
        public int? Passed_Tests { get; set; }
        public int? Failed_Tests { get; set; }
        public int? Inconclusive_Tests { get; set; }
    }
}
