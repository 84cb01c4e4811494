/*
 * Carries one test's outcome within an execution, together with the application, release, build
 * and pipeline stage it ran under, as a plain property bag with no logic.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class BuildTestResults_Extended
    {
        public int Execution_Id { get; set; }
        /// <summary>
        /// Application, release and build ids are nullable here, while Execution_Id is not.
        /// </summary>
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public int? Build_Id { get; set; }
        public string Build_Number { get; set; }
        public string PipelineStage_Name { get; set; }
        public string Group_Name { get; set; }
        public int Test_Sequence { get; set; }
        public string Test_Name { get; set; }
        public string TestStatus_Code { get; set; }
        public string TestResult_Text { get; set; }
        public DateTime TestStarted_Date { get; set; }
        public DateTime TestEnded_Date { get; set; }
        /// <summary>
        /// Stored apart from the start and end dates; nothing here derives it from them or keeps
        /// the three consistent.
        /// </summary>
        public long TestDuration_Milliseconds { get; set; }
    }
}
