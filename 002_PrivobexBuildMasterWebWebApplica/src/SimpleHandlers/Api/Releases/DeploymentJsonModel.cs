/*
 * Maps either a stage deployment execution row or a target execution row onto one output shape, so
 * both kinds of record appear alike in API results. The parameterless constructor and FromRequest
 * let the same properties bind a request's filter. Both row constructors turn the run state and
 * status codes into a word through GetStatus. The target-row constructor first checks for a
 * cancellation date through GetDeploymentStatus. Started and Ended are omitted from output when
 * null.
 */
using System;
using System.Web;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// A deployment of a build to a pipeline stage (a stage deployment execution, or one of its
    /// target executions) as the release API writes it, and the filter a request gives.
    /// </summary>
    internal sealed class DeploymentJsonModel
    {
        /// <summary>
        /// Required by the new() constraint of ApiRequestValues.Read.
        /// </summary>
        public DeploymentJsonModel()
        {
        }
        public DeploymentJsonModel(PipelineStageDeploymentExecutions_Extended exec)
        {
            this.Id = exec.Execution_Id;
            this.ApplicationId = exec.Application_Id;
            this.ApplicationName = exec.Application_Name;
            this.ReleaseId = exec.Release_Id;
            this.ReleaseNumber = exec.Release_Number;
            this.ReleaseName = exec.Release_Name;
            this.BuildId = exec.Build_Id;
            this.BuildNumber = exec.Build_Number;
            this.EnvironmentId = exec.Environment_Id;
            this.EnvironmentName = exec.Environment_Name;
            this.PipelineName = exec.Pipeline_Name;
            this.PipelineStageName = exec.PipelineStage_Name;
            // Only the two codes decide the status here; this constructor makes no cancellation
            // check.
            this.Status = GetStatus(exec.ExecutionRunState_Code, exec.ExecutionStatus_Code);
            this.Started = exec.Start_Date;
            this.Ended = exec.End_Date;
        }
        public DeploymentJsonModel(PipelineStageTargetExecutions_Extended exec)
        {
            // A target execution reports the id of its stage deployment execution when it has one,
            // so all targets of one deployment share that id. Without one, it reports its own
            // execution id.
            this.Id = exec.PipelineStageDeploymentExecution_Id ?? exec.Execution_Id;
            this.ApplicationId = exec.Application_Id;
            this.ApplicationName = exec.Application_Name;
            this.ReleaseId = exec.Release_Id;
            this.ReleaseNumber = exec.Release_Number;
            this.ReleaseName = exec.Release_Name;
            this.BuildId = exec.Build_Id;
            this.BuildNumber = exec.Build_Number;
            this.EnvironmentId = exec.Environment_Id;
            this.EnvironmentName = exec.Environment_Name;
            this.PipelineName = exec.Pipeline_Name;
            this.PipelineStageName = exec.PipelineStage_Name;
            this.Status = GetDeploymentStatus(exec);
            this.Started = exec.Start_Date;
            this.Ended = exec.End_Date;
        }

        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }
        [JsonProperty("releaseId")]
        public int? ReleaseId { get; set; }
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }
        [JsonProperty("releaseName")]
        public string ReleaseName { get; set; }
        [JsonProperty("buildId")]
        public int? BuildId { get; set; }
        [JsonProperty("buildNumber")]
        public string BuildNumber { get; set; }
        [JsonProperty("environmentId")]
        public int? EnvironmentId { get; set; }
        [JsonProperty("environmentName")]
        public string EnvironmentName { get; set; }
        [JsonProperty("pipelineName")]
        public string PipelineName { get; set; }
        [JsonProperty("pipelineStageName")]
        public string PipelineStageName { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("started", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? Started { get; set; }
        [JsonProperty("ended", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? Ended { get; set; }

        public static DeploymentJsonModel FromRequest(HttpRequest request) => ApiRequestValues.Read<DeploymentJsonModel>(request);

        /// <summary>pending, executing, succeeded, warned, failed or canceled.</summary>
        public static string GetDeploymentStatus(PipelineStageTargetExecutions_Extended exec) =>
            exec.CanceledOn_Date != null ? "canceled" : GetStatus(exec.ExecutionRunState_Code, exec.ExecutionStatus_Code);

        /// <summary>
        /// The run state is checked first: "P" gives pending and "X" gives executing, whatever the
        /// status code. Any other run state, null included, falls through to the status code. There
        /// "S", "W" and "E" give succeeded, warned and failed, and every other value, null
        /// included, gives unknown. E.g. a null run state with status "E" gives failed.
        /// </summary>
        private static string GetStatus(string runState, string status)
        {
            switch (runState)
            {
                case "P":
                    return "pending";
                case "X":
                    return "executing";
            }
            switch (status)
            {
                case "S":
                    return "succeeded";
                case "W":
                    return "warned";
                case "E":
                    return "failed";
                default:
                    return "unknown";
            }
        }
    }
}
