/*
 * Binds the restore arguments through ApiRequestValues from a JSON body, the query string or form
 * fields. ReleaseId is a plain int, so when the request omits it the value is 0 rather than null.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// The arguments of a request that restores a canceled release.
    /// </summary>
    internal sealed class RestoreReleaseInput
    {
        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }
        [JsonProperty("releaseId")]
        public int ReleaseId { get; set; }
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }

        public static RestoreReleaseInput FromRequest(HttpRequest request) => ApiRequestValues.Read<RestoreReleaseInput>(request);
    }
}
