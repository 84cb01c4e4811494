/*
 * Binds the cancel arguments through ApiRequestValues, so they may come from a JSON body, the
 * query string or form fields. ReleaseId isn't nullable, so when the request omits it the value
 * reads as 0.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// The arguments of a request that cancels a release.
    /// </summary>
    internal sealed class CancelReleaseInput
    {
        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }
        [JsonProperty("releaseId")]
        public int ReleaseId { get; set; }
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }
        [JsonProperty("reason")]
        public string Reason { get; set; }

        public static CancelReleaseInput FromRequest(HttpRequest request) => ApiRequestValues.Read<CancelReleaseInput>(request);
    }
}
