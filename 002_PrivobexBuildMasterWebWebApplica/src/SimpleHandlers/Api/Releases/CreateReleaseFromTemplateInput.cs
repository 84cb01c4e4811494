/*
 * Binds the arguments through ApiRequestValues from a JSON body, the query string or form fields;
 * properties the request doesn't name stay null. Variables, a name-to-value map, can only be
 * filled from a JSON object body. A single query or form string can't be converted to it, and the
 * attempt becomes a 400 error.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// The arguments of a request that creates a release from a release template.
    /// </summary>
    internal sealed class CreateReleaseFromTemplateInput
    {
        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }
        [JsonProperty("releaseName")]
        public string ReleaseName { get; set; }
        [JsonProperty("template")]
        public string Template { get; set; }
        [JsonProperty("pipelineName")]
        public string PipelineName { get; set; }
        [JsonProperty("variables")]
        public Dictionary<string, string> Variables { get; set; }

        public static CreateReleaseFromTemplateInput FromRequest(HttpRequest request) => ApiRequestValues.Read<CreateReleaseFromTemplateInput>(request);
    }
}
