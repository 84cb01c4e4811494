/*
 * Loads the id and name of every server, server role and environment once, when the resolver is
 * built, and answers lookups from those maps in both directions. An id maps to its name, or to
 * null when the id is null or unknown. A scoped variable's names map to ids, and a name that
 * matches nothing ends the request with a 400. Names match regardless of case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Variables
{
    /// <summary>
    /// Translates between the names and ids of servers, server roles and environments, as the
    /// variables API names the scopes of variables.
    /// </summary>
    internal sealed class VariableResolver
    {
        private readonly Dictionary<int, string> servers;
        private readonly Dictionary<int, string> roles;
        private readonly Dictionary<int, string> environments;

        public VariableResolver(DB.Context db)
        {
            // Each map is filled only here, so later changes to servers, roles or environments are
            // not seen by this instance.
            this.servers = db.Servers_GetServers(true).ToDictionary(s => s.Server_Id, s => s.Server_Name);
            this.roles = db.ServerRoles_GetServerRoles().ToDictionary(r => r.ServerRole_Id, r => r.ServerRole_Name);
            this.environments = db.Environments_GetEnvironments().ToDictionary(e => e.Environment_Id, e => e.Environment_Name);
        }

        public string GetServerName(int? id) => Name(this.servers, id);
        public string GetRoleName(int? id) => Name(this.roles, id);
        public string GetEnvironmentName(int? id) => Name(this.environments, id);

        /// <summary>
        /// The variable's scope by id; 400 when it names no scope or a server, role or environment that
        /// doesn't exist.
        /// </summary>
        public ResolvedVariable ResolveScopedVariable(ScopedVariableJsonModel variable)
        {
            // A name made only of whitespace counts as missing.
            if (variable == null || string.IsNullOrWhiteSpace(variable.Name))
                throw new HttpException(400, "A variable name is required.");
            if (string.IsNullOrEmpty(variable.Server) && string.IsNullOrEmpty(variable.Role) && string.IsNullOrEmpty(variable.Environment))
                throw new HttpException(400, $"Variable {variable.Name} must have a server, role or environment.");

            // Each scope name is looked up on its own. For example, Environment "prod" with empty
            // Role and Server gives the environment's id, a null role and a null server. An
            // unknown role name throws before the object is built.
            return new ResolvedVariable(
                variable.Name,
                Id(this.environments, variable.Environment, "environment"),
                Id(this.roles, variable.Role, "role"),
                Id(this.servers, variable.Server, "server")
            );
        }

        private static string Name(Dictionary<int, string> names, int? id) => id != null && names.TryGetValue(id.Value, out var name) ? name : null;

        /// <summary>
        /// Scans the whole map because it is keyed by id, not name. An empty name means that scope
        /// is not used, so it gives null rather than an error.
        /// </summary>
        private static int? Id(Dictionary<int, string> names, string name, string kind)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            foreach (var pair in names)
            {
                if (string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase))
                    return pair.Key;
            }
            throw new HttpException(400, $"There is no {kind} named {name}.");
        }
    }
}
