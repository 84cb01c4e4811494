/*
 * Maps a release row, plus the deployables that belong to it, onto the API's property names. The
 * parameterless constructor and FromRequest reuse the same properties to bind a request. Several
 * optional properties are omitted from output when null, so a release without a sequence,
 * template, cancellation reason or latest build simply lacks those keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// A release as the release API writes it, and the filter or new release a request gives.
    /// </summary>
    internal sealed class ReleaseJsonModel
    {
        public ReleaseJsonModel()
        {
        }
        public ReleaseJsonModel(Releases_Extended release, IEnumerable<ReleaseDeployables_Extended> deployables)
        {
            this.Id = release.Release_Id;
            this.ApplicationId = release.Application_Id;
            this.ApplicationName = release.Application_Name;
            this.Number = release.Release_Number;
            this.Sequence = release.Release_Sequence;
            this.Name = release.Release_Name;
            this.Status = release.ReleaseStatus_Name;
            this.PipelineName = release.Pipeline_Name;
            this.TemplateName = release.ReleaseTemplate_Name;
            this.CancellationReason = release.CancelledReason_Text;
            this.LatestBuildNumber = release.Latest_Build_Number;
            // The deployables passed in may belong to many releases; only those whose release id
            // matches are kept. E.g. given deployables of releases 3 and 4, release 3 lists only
            // its own. A null sequence leaves Deployables null and the key omitted. A sequence
            // with no matches gives an empty array, written as [].
            this.Deployables = deployables?
                .Where(d => d.Release_Id == release.Release_Id)
                .Select(d => new DeployableJsonModel { Id = d.Deployable_Id, Name = d.Deployable_Name })
                .ToArray();
        }

        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }
        [JsonProperty("number")]
        public string Number { get; set; }
        [JsonProperty("sequence", NullValueHandling = NullValueHandling.Ignore)]
        public int? Sequence { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("pipelineName")]
        public string PipelineName { get; set; }
        [JsonProperty("templateName", NullValueHandling = NullValueHandling.Ignore)]
        public string TemplateName { get; set; }
        [JsonProperty("cancellationReason", NullValueHandling = NullValueHandling.Ignore)]
        public string CancellationReason { get; set; }
        [JsonProperty("latestBuildNumber", NullValueHandling = NullValueHandling.Ignore)]
        public string LatestBuildNumber { get; set; }
        [JsonProperty("deployables", NullValueHandling = NullValueHandling.Ignore)]
        public DeployableJsonModel[] Deployables { get; set; }
        /// <summary>
        /// Never set from a row, so output omits it; a request may fill it from a JSON object body.
        /// </summary>
        [JsonProperty("variables", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Variables { get; set; }

        public static ReleaseJsonModel FromRequest(HttpRequest request) => ApiRequestValues.Read<ReleaseJsonModel>(request);

        /// <summary>
        /// Carries only the id and name of each deployable.
        /// </summary>
        internal sealed class DeployableJsonModel
        {
            [JsonProperty("id")]
            public int Id { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
        }
    }
}
