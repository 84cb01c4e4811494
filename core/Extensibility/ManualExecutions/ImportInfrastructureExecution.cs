/*
 * Parses the JSON document, validates it, then brings the stored infrastructure in line with it in
 * a fixed order: server roles, environments, servers, optionally variables, then optionally
 * deletions. Each step fills a case-insensitive name-to-id dictionary that later steps look up, so
 * roles and environments must come before the servers that list them. Every comparison is made
 * against one snapshot read before any change, so items created in this run are never deletion
 * candidates. In dry run the steps only log, and newly named items map to a null id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Infrastructure;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions
{
    /// <summary>
    /// A manual execution that imports an infrastructure document (<see cref="AllInfrastructureJsonModel"/>):
    /// creates the missing server roles, environments and servers, updates the existing ones (matched by
    /// name, without case), with <see cref="IncludeVariables"/> sets their variables and, with <see cref="Mirror"/>,
    /// deletes those the document leaves out. In dry-run mode it only logs what it would change.
    /// </summary>
    public sealed class ImportInfrastructureExecution : GeneralExecutions.GeneralExecution
    {
        /// <summary>The document as UTF-8 JSON.</summary>
        public byte[] InfrastructureJson { get; set; }
        /// <summary>The variables of the document's servers, roles and environments are set too.</summary>
        public bool IncludeVariables { get; set; }
        public bool Mirror { get; set; }
        public bool DryRun { get; set; }

        public void Execute(ILogger logger)
        {
            AllInfrastructureJsonModel model;
            // A null InfrastructureJson reads as an empty stream, for which the serializer yields
            // null, so the ?? throws with the "empty" message instead of failing later on a null
            // model.
            using (var reader = new JsonTextReader(new StreamReader(new MemoryStream(this.InfrastructureJson ?? new byte[0]), PrivobexLib.UTF8Encoding)))
                model = new JsonSerializer().Deserialize<AllInfrastructureJsonModel>(reader) ?? throw new InvalidOperationException("The infrastructure document is empty.");
            model.ValidateForImport();

            var prefix = this.DryRun ? "[dry run] " : "";
            var current = DB.Infrastructure_GetInfrastructure();
            var comparer = StringComparer.OrdinalIgnoreCase;

            // server roles
            var roleIds = current.ServerRoles_Extended.ToDictionary(r => r.ServerRole_Name, r => (int?)r.ServerRole_Id, comparer);
            // Only roles missing from the snapshot are created; existing ones are left untouched.
            foreach (var role in model.ServerRoles.Where(r => !roleIds.ContainsKey(r.Name)))
            {
                logger.LogInformation($"{prefix}Creating server role {role.Name}.");
                // In dry run the name is still added, with a null id, so the variable step's
                // roleIds[role.Name] lookup does not throw.
                roleIds[role.Name] = this.DryRun ? null : DB.ServerRoles_CreateOrUpdateServerRole(role.Name);
            }

            // environments, parents first
            var envIds = current.Environments_Extended.ToDictionary(e => e.Environment_Name, e => (int?)e.Environment_Id, comparer);
            var currentParents = current.Environments_Extended.ToDictionary(e => e.Environment_Name, e => e.Parent_Environment_Name, comparer);
            // An environment can be reached both as another's parent and in the main loop; this
            // set makes the second visit return at once.
            var done = new HashSet<string>(comparer);
            // Recurses into the parent first so its id is in envIds before the child needs it. For
            // example, with B (parent A) listed before A, B is marked done, A is created, then B
            // is created with A's id; the loop later skips A.
            void importEnvironment(AllInfrastructureJsonModel.EnvironmentModel env)
            {
                if (!done.Add(env.Name))
                    return;
                // The parent is found among the document's environments without case; First throws
                // when the name is not there.
                var parent = string.IsNullOrEmpty(env.ParentName) ? null : model.Environments.First(e => comparer.Equals(e.Name, env.ParentName));
                if (parent != null)
                    importEnvironment(parent);
                int? parentId = parent == null ? null : envIds[parent.Name];

                if (!envIds.TryGetValue(env.Name, out var id))
                {
                    logger.LogInformation($"{prefix}Creating environment {env.Name}.");
                    // In dry run the new name maps to null, so a child created under it also gets
                    // a null parent id.
                    envIds[env.Name] = this.DryRun ? null : DB.Environments_CreateOrUpdateEnvironment(env.Name, null, parentId, null, null);
                }
                else if (!comparer.Equals(currentParents[env.Name] ?? "", env.ParentName ?? ""))
                {
                    // Reached only for an existing environment whose stored parent differs,
                    // comparing null as empty and without case; only the parent is compared here.
                    logger.LogInformation($"{prefix}Setting the parent of environment {env.Name} to {env.ParentName ?? "(none)"}.");
                    if (!this.DryRun)
                        DB.Environments_CreateOrUpdateEnvironment(env.Name, null, parentId, null, id);
                }
            }
            foreach (var env in model.Environments)
                importEnvironment(env);

            // servers
            var serverIds = current.Servers.ToDictionary(s => s.Server_Name, s => s.Server_Id, comparer);
            foreach (var server in model.Servers)
            {
                // Unlike roles and environments, every server in the document is written; an
                // existing one passes its id so it is updated.
                bool exists = serverIds.TryGetValue(server.Name, out var serverId);
                logger.LogInformation($"{prefix}{(exists ? "Updating" : "Creating")} server {server.Name}.");
                if (this.DryRun)
                    continue;

                // Role and environment names become comma-joined id lists, e.g. environments Test
                // and Prod with ids 4 and 9 give "4,9". The returned id is stored so variables
                // reach newly created servers.
                serverIds[server.Name] = DB.Servers_CreateOrUpdateServer(
                    serverName: server.Name,
                    agentConfig: server.AgentConfiguration,
                    activeIndicator: server.Active,
                    environmentIds: string.Join(",", server.Environments.Select(e => envIds[e])),
                    operatingSystem: server.OperatingSystem,
                    enableTerminalServices: server.EnableTerminalServices,
                    serverRoleIds: string.Join(",", server.Roles.Select(r => roleIds[r])),
                    serverId: exists ? serverId : (int?)null
                ).Value;
            }

            if (this.IncludeVariables)
            {
                // The type code comes from the value's first characters: "@(" gives "V", "%("
                // gives "M", anything else "S"; the value is stored as UTF-8 bytes. A null map
                // counts as empty, and callers pass one scope id with the others null.
                void importVariables(string kind, string name, Dictionary<string, string> variables, int? serverId, int? roleId, int? environmentId)
                {
                    foreach (var variable in variables ?? new Dictionary<string, string>())
                    {
                        logger.LogInformation($"{prefix}Setting variable {variable.Key} of {kind} {name}.");
                        if (!this.DryRun)
                            DB.Variables_CreateOrUpdateVariable(variable.Key, variable.Value.StartsWith("@(") ? "V" : (variable.Value.StartsWith("%(") ? "M" : "S"), PrivobexLib.UTF8Encoding.GetBytes(variable.Value), environmentId, roleId, serverId);
                    }
                }
                foreach (var role in model.ServerRoles)
                    importVariables("server role", role.Name, role.Variables, null, roleIds[role.Name], null);
                foreach (var env in model.Environments)
                    importVariables("environment", env.Name, env.Variables, null, null, envIds[env.Name]);
                foreach (var server in model.Servers)
                    importVariables("server", server.Name, server.Variables, serverIds.TryGetValue(server.Name, out var id) ? id : (int?)null, null, null);
            }

            if (!this.Mirror)
                return;

            // Servers, whose rows hold the role and environment id lists, are deleted first, then
            // roles, then environments.
            var names = new HashSet<string>(model.Servers.Select(s => s.Name), comparer);
            foreach (var server in current.Servers.Where(s => !names.Contains(s.Server_Name)))
            {
                logger.LogInformation($"{prefix}Deleting server {server.Server_Name}.");
                if (!this.DryRun)
                    DB.Servers_DeleteServer(server.Server_Id);
            }

            names = new HashSet<string>(model.ServerRoles.Select(r => r.Name), comparer);
            foreach (var role in current.ServerRoles_Extended.Where(r => !names.Contains(r.ServerRole_Name)))
            {
                logger.LogInformation($"{prefix}Deleting server role {role.ServerRole_Name}.");
                if (!this.DryRun)
                    DB.ServerRoles_DeleteServerRole(role.ServerRole_Id);
            }

            names = new HashSet<string>(model.Environments.Select(e => e.Name), comparer);
            foreach (var env in current.Environments_Extended.Where(e => !names.Contains(e.Environment_Name)))
            {
                logger.LogInformation($"{prefix}Deleting environment {env.Environment_Name}.");
                if (!this.DryRun)
                    DB.Environments_DeleteEnvironment(env.Environment_Id);
            }
        }
    }
}
