/*
 * Adds the pipeline, stage and promotion to the execution columns and implements IBuildData.
 */
using System;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class PipelineStageDeploymentExecutions_Extended : Executions_Extended, IBuildData
    {
        public string Pipeline_Name { get; set; }
        public string PipelineStage_Name { get; set; }
        public int? Promotion_Id { get; set; }
        /// <summary>
        /// GetValueOrDefault yields 0 when Build_Id is null.
        /// </summary>
        int IBuildData.Build_Id => this.Build_Id.GetValueOrDefault();
    }
}
