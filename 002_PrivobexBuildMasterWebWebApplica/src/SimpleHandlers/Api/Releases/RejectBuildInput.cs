/*
 * Binds the reject arguments through ApiRequestValues from a JSON body, the query string or form
 * fields. Every id is nullable, so an id the request leaves out stays null rather than reading as
 * 0. Numbers and names left out stay null likewise.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// The arguments of a request that rejects a build.
    /// </summary>
    internal sealed class RejectBuildInput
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

        public static RejectBuildInput FromRequest(HttpRequest request) => ApiRequestValues.Read<RejectBuildInput>(request);
    }
}
