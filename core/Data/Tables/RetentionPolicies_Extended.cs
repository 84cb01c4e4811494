/*
 * Holds a retention policy: a purge type code and the optional application, group, pipeline and
 * environment it is limited to. It also holds how much to keep by count, size or days, a purge
 * window start and duration in minutes, whether it is active, and when it last ran.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed partial class RetentionPolicies_Extended
    {
        public int RetentionPolicy_Id { get; set; }
        public string RetentionPolicy_Name { get; set; }
        public string PurgeType_Code { get; set; }
        public int? PurgeIn_Application_Id { get; set; }
        public int? PurgeIn_ApplicationGroup_Id { get; set; }
        /// <summary>
        /// Unlike the other limits, these two flags are not nullable, so they always hold a value.
        /// </summary>
        public bool PurgeIn_OnlyDeployedReleases_Indicator { get; set; }
        public bool PurgeIn_OnlyRejectedBuilds_Indicator { get; set; }
        public bool? PurgeOrphanedArtifacts_Indicator { get; set; }
        public string PurgeIn_Pipeline_Name { get; set; }
        public int? PurgeIn_Environment_Id { get; set; }
        public int? Retention_Count { get; set; }
        public long? Retention_Size { get; set; }
        public int? Retention_Days_Count { get; set; }
        public int? PurgeWindow_Start_Minutes { get; set; }
        public int? PurgeWindow_Duration_Minutes { get; set; }
        public bool Active_Indicator { get; set; }
        public DateTime? LastRun_Date { get; set; }
    }
}
