/*
 * Describes a build with its release, application, pipeline, status, creator, stage progress and
 * rejection. It is the base of Builds_Extended and is left unsealed so it can be extended.
 */
using System;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    public class Builds_Slim : IBuildData
    {
        /// <summary>
        /// A non-nullable int, so it satisfies IBuildData's Build_Id directly, without the
        /// null-to-zero mapping that the execution shapes use.
        /// </summary>
        public int Build_Id { get; set; }
        public string Build_Number { get; set; }
        public int? Build_Sequence { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public string ReleaseStatus_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Pipeline_Name { get; set; }
        public string BuildStatus_Code { get; set; }
        public string BuildStatus_Name { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public string CreatedBy_User_Name { get; set; }
        /// <summary>
        /// The latest and the furthest stage names are separate fields and can differ.
        /// </summary>
        public string Latest_PipelineStage_Name { get; set; }
        public string Furthest_PipelineStage_Name { get; set; }
        /// <summary>
        /// The rejection date, user and notes can all be left unset.
        /// </summary>
        public DateTime? Rejected_Date { get; set; }
        public string RejectedBy_User_Name { get; set; }
        public string Rejection_Notes { get; set; }
    }
}
