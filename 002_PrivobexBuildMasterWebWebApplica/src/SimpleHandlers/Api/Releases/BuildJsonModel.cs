/*
 * Maps a slim build row onto the API's property names for output. Through its parameterless
 * constructor and FromRequest, the same properties also bind a request's arguments. A model built
 * from a row never sets Variables, so it is omitted from output, while a request may supply it.
 */
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// A build as the release API writes it, and the filter or new build a request gives.
    /// </summary>
    internal sealed class BuildJsonModel
    {
        /// <summary>
        /// Required by the new() constraint of ApiRequestValues.Read, which also falls back to it.
        /// </summary>
        public BuildJsonModel()
        {
        }
        public BuildJsonModel(Builds_Slim build)
        {
            this.Id = build.Build_Id;
            this.ApplicationId = build.Application_Id;
            this.ApplicationName = build.Application_Name;
            // A build row without a release reports release id 0.
            this.ReleaseId = build.Release_Id ?? 0;
            this.ReleaseNumber = build.Release_Number;
            this.ReleaseName = build.Release_Name;
            this.Number = build.Build_Number;
            this.PipelineName = build.Pipeline_Name;
            this.Status = build.BuildStatus_Name;
            this.CurrentStage = build.Latest_PipelineStage_Name;
            this.FurthestStage = build.Furthest_PipelineStage_Name;
        }

        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }
        [JsonProperty("releaseId")]
        public int ReleaseId { get; set; }
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }
        [JsonProperty("releaseName")]
        public string ReleaseName { get; set; }
        [JsonProperty("number")]
        public string Number { get; set; }
        [JsonProperty("pipelineName")]
        public string PipelineName { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("currentStage")]
        public string CurrentStage { get; set; }
        [JsonProperty("furthestStage")]
        public string FurthestStage { get; set; }
        /// <summary>
        /// Omitted from output when null, so builds written from rows carry no variables key.
        /// </summary>
        [JsonProperty("variables", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Variables { get; set; }

        public static BuildJsonModel FromRequest(HttpRequest request) => ApiRequestValues.Read<BuildJsonModel>(request);
    }
}
