/*
 * Holds the JSON fields for importing an application from a package, given by source, id and
 * version, plus a target name and raft.
 */
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Applications;

#nullable disable

[JsonObject]
internal sealed class ImportApplication
{
    [JsonProperty("name")]
    public string Name { get; set; }
    [JsonProperty("packageSource")]
    public string PackageSource { get; set; }
    [JsonProperty("packageId")]
    public string PackageId { get; set; }
    [JsonProperty("packageVersion")]
    public string PackageVersion { get; set; }
    /// <summary>
    /// Nullable, so a request that leaves this key out stays null rather than becoming false.
    /// </summary>
    [JsonProperty("importHistory")]
    public bool? ImportHistory { get; set; }
    [JsonProperty("overwrite")]
    public bool? Overwrite { get; set; }
    [JsonProperty("raft")]
    public string Raft { get; set; }
}
