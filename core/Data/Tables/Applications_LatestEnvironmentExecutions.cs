/*
 * One application's latest execution in an environment, with its release and build; the row can be
 * used as IBuildData for build links.
 */
using System;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>An application's latest execution in an environment.</summary>
    public sealed class Applications_LatestEnvironmentExecutions : IBuildData
    {
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Environment_Id { get; set; }
        public int Execution_Id { get; set; }
        public string ExecutionRunState_Code { get; set; }
        public string ExecutionStatus_Code { get; set; }
        public DateTime ExecutionStart_Date { get; set; }
        public DateTime? ExecutionEnd_Date { get; set; }
        public int Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public int? Build_Id { get; set; }
        public string Build_Number { get; set; }

        /// <summary>
        /// A row without a build has a null Build_Id, which IBuildData reads as 0.
        /// </summary>
        int IBuildData.Build_Id => this.Build_Id.GetValueOrDefault();
        /// <summary>
        /// The non-nullable Application_Id is widened to int? for IBuildData; Application_Name
        /// satisfies the interface directly.
        /// </summary>
        int? IBuildData.Application_Id => this.Application_Id;
    }
}
