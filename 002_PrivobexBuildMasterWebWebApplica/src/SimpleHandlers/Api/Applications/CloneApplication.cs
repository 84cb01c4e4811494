/*
 * Holds the JSON fields for cloning an application: a new name, the source read from "from", and a
 * raft.
 */
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Applications;

#nullable disable

[JsonObject]
internal sealed class CloneApplication
{
    [JsonProperty("name")]
    public string Name { get; set; }
    [JsonProperty("from")]
    public string From { get; set; }
    [JsonProperty("raft")]
    public string Raft { get; set; }
}
