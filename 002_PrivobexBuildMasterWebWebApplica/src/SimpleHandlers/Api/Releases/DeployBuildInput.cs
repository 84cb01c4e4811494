/*
 * Binds deployment arguments through ApiRequestValues from a JSON body, the query string or form
 * fields. The ids are nullable, so an absent id stays null rather than reading as 0. Force reads
 * false when absent. A StartTime or Force value that can't be converted becomes a 400 error.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// The arguments of a request that deploys a build to a pipeline stage (the next one when none is named).
    /// </summary>
    internal sealed class DeployBuildInput
    {
        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }
        [JsonProperty("releaseId")]
        public int? ReleaseId { get; set; }
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }
        [JsonProperty("buildId")]
        public int? BuildId { get; set; }
        [JsonProperty("buildNumber")]
        public string BuildNumber { get; set; }
        [JsonProperty("toStage")]
        public string ToStage { get; set; }
        [JsonProperty("force")]
        public bool Force { get; set; }
        [JsonProperty("startTime")]
        public DateTime? StartTime { get; set; }
        [JsonProperty("variables")]
        public Dictionary<string, string> Variables { get; set; }

        public static DeployBuildInput FromRequest(HttpRequest request) => ApiRequestValues.Read<DeployBuildInput>(request);
    }
}
