/*
 * Turns one infrastructure query result into a document and checks a document before it is
 * imported. The constructor maps ids to names, so servers refer to their roles and environments by
 * name, and environments refer to their parent by name. Each list is sorted by name without case.
 * ValidateForImport enforces the naming and reference rules that an import relies on. Write and
 * ToString serialize only the members marked with JsonProperty and leave out null values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Infrastructure
{
    /// <summary>
    /// The whole infrastructure (servers, server roles, environments, each with its variables) as the
    /// JSON document that the administration pages export and import. Servers name their roles and environments.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class AllInfrastructureJsonModel
    {
        /// <summary>
        /// Used when the document is read from JSON; the property initializers leave each list
        /// empty rather than null.
        /// </summary>
        public AllInfrastructureJsonModel()
        {
        }

        public AllInfrastructureJsonModel(DB.Outputs.Infrastructure_GetInfrastructure data)
        {
            // A null result is refused at once instead of failing later inside the LINQ queries.
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // Id-to-name maps let links be written as names; ToDictionary throws if the result
            // repeats an id.
            var environmentNames = data.Environments_Extended.ToDictionary(e => e.Environment_Id, e => e.Environment_Name);
            var roleNames = data.ServerRoles_Extended.ToDictionary(r => r.ServerRole_Id, r => r.ServerRole_Name);
            // the variables of exactly one server, role or environment (null when it has none)
            Dictionary<string, string> variablesOf(int? serverId, int? roleId, int? environmentId)
            {
                // Only variables that have no application group, application or deployable are
                // exported, and all three ids must match exactly. For example, a variable with
                // Server_Id 5 and Environment_Id 2 belongs to neither server 5 nor environment 2,
                // so it is not exported. A null value becomes an empty string. Two names that
                // differ only in case make ToDictionary throw.
                var variables = (data.Variables ?? new List<Tables.Variables>())
                    .Where(v => v.Server_Id == serverId && v.ServerRole_Id == roleId && v.Environment_Id == environmentId && v.ApplicationGroup_Id == null && v.Application_Id == null && v.Deployable_Id == null)
                    .ToDictionary(v => v.Variable_Name, v => PrivobexLib.UTF8Encoding.GetString(v.Variable_Value ?? new byte[0]), StringComparer.OrdinalIgnoreCase);
                // Null instead of an empty map lets the serializer's null handling leave out the
                // "variables" key.
                return variables.Count > 0 ? variables : null;
            }

            // A role or environment link whose id is not in the maps is dropped silently, because
            // of the ContainsKey filters.
            this.Servers = data.Servers
                .OrderBy(s => s.Server_Name, StringComparer.OrdinalIgnoreCase)
                .Select(s => new ServerModel
                {
                    Name = s.Server_Name,
                    Active = s.Active_Indicator,
                    OperatingSystem = s.OperatingSystem_Code,
                    EnableTerminalServices = s.EnableTerminalServices_Indicator,
                    AgentConfiguration = s.Agent_Configuration,
                    Roles = data.ServerRolesServers.Where(rs => rs.Server_Id == s.Server_Id && roleNames.ContainsKey(rs.ServerRole_Id))
                        .Select(rs => roleNames[rs.ServerRole_Id]).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                    Environments = data.ServersEnvironments.Where(se => se.Server_Id == s.Server_Id && environmentNames.ContainsKey(se.Environment_Id))
                        .Select(se => environmentNames[se.Environment_Id]).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                    Variables = variablesOf(s.Server_Id, null, null)
                })
                .ToList();

            // Roles carry only a name and their own variables; servers record which roles they
            // hold.
            this.ServerRoles = data.ServerRoles_Extended
                .OrderBy(r => r.ServerRole_Name, StringComparer.OrdinalIgnoreCase)
                .Select(r => new ServerRoleModel { Name = r.ServerRole_Name, Variables = variablesOf(null, r.ServerRole_Id, null) })
                .ToList();

            // A parent id that is not among the environments gives a null parent, so the
            // environment is written as top-level.
            this.Environments = data.Environments_Extended
                .OrderBy(e => e.Environment_Name, StringComparer.OrdinalIgnoreCase)
                .Select(e => new EnvironmentModel
                {
                    Name = e.Environment_Name,
                    ParentName = e.Parent_Environment_Id != null && environmentNames.TryGetValue(e.Parent_Environment_Id.Value, out var parent) ? parent : null,
                    Active = e.Active_Indicator,
                    Variables = variablesOf(null, null, e.Environment_Id)
                })
                .ToList();
        }

        /// <summary>
        /// The JSON key names here are the document's format and are the same for export and
        /// import.
        /// </summary>
        [JsonProperty("servers")]
        public List<ServerModel> Servers { get; set; } = new List<ServerModel>();
        [JsonProperty("roles")]
        public List<ServerRoleModel> ServerRoles { get; set; } = new List<ServerRoleModel>();
        [JsonProperty("environments")]
        public List<EnvironmentModel> Environments { get; set; } = new List<EnvironmentModel>();

        /// <summary>
        /// Checks that the document can be imported: every item has a name, no name appears twice
        /// in its list (names compare without case), a server's roles and environments and an
        /// environment's parent are in the document, and no environment is its own ancestor.
        /// </summary>
        /// <exception cref="InvalidOperationException">The document cannot be imported.</exception>
        public void ValidateForImport()
        {
            // Null lists are treated as empty, so a document that has only some sections still
            // validates.
            var servers = this.Servers ?? new List<ServerModel>();
            var roles = this.ServerRoles ?? new List<ServerRoleModel>();
            var environments = this.Environments ?? new List<EnvironmentModel>();

            // UniqueNames throws on the first blank or repeated name. A null item yields a null
            // name, which it refuses, so the loops below never meet a null item.
            var roleNames = UniqueNames(roles.Select(r => r?.Name), "server role");
            var environmentNames = UniqueNames(environments.Select(e => e?.Name), "environment");
            // Server names are only checked here; nothing later looks them up.
            UniqueNames(servers.Select(s => s?.Name), "server");

            foreach (var server in servers)
            {
                foreach (var role in server.Roles ?? new List<string>())
                {
                    // A null role is looked up as an empty string, which is never in the set
                    // because blank names were refused, so it throws.
                    if (!roleNames.Contains(role ?? string.Empty))
                        throw new InvalidOperationException($"Server \"{server.Name}\" names the server role \"{role}\", which is not in the document.");
                }
                foreach (var env in server.Environments ?? new List<string>())
                {
                    if (!environmentNames.Contains(env ?? string.Empty))
                        throw new InvalidOperationException($"Server \"{server.Name}\" names the environment \"{env}\", which is not in the document.");
                }
            }

            // This cannot meet a duplicate key, because UniqueNames has already refused repeated
            // and blank names.
            var parents = environments.ToDictionary(e => e.Name, e => e.ParentName, StringComparer.OrdinalIgnoreCase);
            foreach (var env in environments)
            {
                // A null or empty parent marks a top-level environment, and its chain needs no
                // walk.
                if (string.IsNullOrEmpty(env.ParentName))
                    continue;
                if (!environmentNames.Contains(env.ParentName))
                    throw new InvalidOperationException($"Environment \"{env.Name}\" names the parent environment \"{env.ParentName}\", which is not in the document.");

                // The walk follows parents upward from this environment and stops when there is no
                // parent. The first name seen twice ends it with an error. With A's parent B and
                // B's parent A, starting from A, seen holds A, B is added, and then A fails.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { env.Name };
                // Every parent was checked to exist, so the walk ends only when it reaches an
                // environment with no parent or when it repeats a name.
                for (var p = env.ParentName; !string.IsNullOrEmpty(p); p = parents.TryGetValue(p, out var next) ? next : null)
                {
                    if (!seen.Add(p))
                        throw new InvalidOperationException($"Environment \"{env.Name}\" is its own ancestor.");
                }
            }
        }

        /// <summary>
        /// The returned set uses the same case-insensitive comparer, so later lookups also ignore
        /// case.
        /// </summary>
        private static HashSet<string> UniqueNames(IEnumerable<string> names, string kind)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new InvalidOperationException($"A {kind} has no name.");
                if (!set.Add(name))
                    throw new InvalidOperationException($"The {kind} \"{name}\" appears more than once.");
            }
            return set;
        }

        /// <summary>Writes the document as JSON, indented when <paramref name="indented"/> is true.</summary>
        public void Write(TextWriter writer, bool indented)
        {
            // Ignoring nulls leaves out unset keys such as "variables", "parent", "os", "agent"
            // and "terminalServices".
            var serializer = new JsonSerializer { Formatting = indented ? Formatting.Indented : Formatting.None, NullValueHandling = NullValueHandling.Ignore };
            serializer.Serialize(writer, this);
            // Flushing makes the text reach the underlying stream; the writer is left open for the
            // caller, who owns it.
            writer.Flush();
        }

        /// <summary>The document as indented JSON.</summary>
        public override string ToString()
        {
            // A StringWriter holds its text in memory, so the flush in Write just completes the
            // string returned here.
            using (var writer = new StringWriter())
            {
                this.Write(writer, true);
                return writer.ToString();
            }
        }

        [JsonObject(MemberSerialization.OptIn)]
        public sealed class ServerModel
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            /// <summary>
            /// A server whose "active" key is missing stays active on import, because of this
            /// initializer.
            /// </summary>
            [JsonProperty("active")]
            public bool Active { get; set; } = true;
            [JsonProperty("os")]
            public string OperatingSystem { get; set; }
            /// <summary>
            /// Nullable, so an unknown setting is left out of the JSON instead of being written as
            /// false.
            /// </summary>
            [JsonProperty("terminalServices")]
            public bool? EnableTerminalServices { get; set; }
            [JsonProperty("agent")]
            public string AgentConfiguration { get; set; }
            [JsonProperty("roles")]
            public List<string> Roles { get; set; } = new List<string>();
            [JsonProperty("environments")]
            public List<string> Environments { get; set; } = new List<string>();
            [JsonProperty("variables")]
            public Dictionary<string, string> Variables { get; set; }
        }

        [JsonObject(MemberSerialization.OptIn)]
        public sealed class ServerRoleModel
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("variables")]
            public Dictionary<string, string> Variables { get; set; }
        }

        [JsonObject(MemberSerialization.OptIn)]
        public sealed class EnvironmentModel
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            /// <summary>
            /// This must name an environment in the same document; ValidateForImport refuses
            /// unknown parents and cycles.
            /// </summary>
            [JsonProperty("parent")]
            public string ParentName { get; set; }
            /// <summary>
            /// As with servers, a missing "active" key means active.
            /// </summary>
            [JsonProperty("active")]
            public bool Active { get; set; } = true;
            [JsonProperty("variables")]
            public Dictionary<string, string> Variables { get; set; }
        }
    }
}
