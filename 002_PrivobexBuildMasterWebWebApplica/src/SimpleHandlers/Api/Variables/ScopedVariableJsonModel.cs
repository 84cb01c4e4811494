using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Variables
{
    /// <summary>
    /// A variable of an infrastructure scope (a server, server role and/or environment, by name) as
    /// the variables API reads and writes it.
    /// </summary>
    internal sealed class ScopedVariableJsonModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
        [JsonProperty("sensitive")]
        public bool Sensitive { get; set; }
        [JsonProperty("server")]
        public string Server { get; set; }
        [JsonProperty("role")]
        public string Role { get; set; }
        [JsonProperty("environment")]
        public string Environment { get; set; }
    }
}
