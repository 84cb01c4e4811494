/*
 * Identifies a variable by name and scope so it can be compared with stored variable rows and
 * written back. WriteValueAsync applies the equality rules to find the stored row in the same
 * scope. It then creates or updates the variable through a single database call.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Variables
{
    /// <summary>
    /// A variable name in an infrastructure scope (server, server role and environment ids); two are
    /// equal when their names (any case) and scopes are.
    /// </summary>
    internal sealed class ResolvedVariable : IEquatable<ResolvedVariable>
    {
        public ResolvedVariable(string name, int? environmentId, int? roleId, int? serverId)
        {
            this.Name = name;
            this.EnvironmentId = environmentId;
            this.RoleId = roleId;
            this.ServerId = serverId;
        }
        public ResolvedVariable(Data.Tables.Variables variable)
            : this(variable.Variable_Name, variable.Environment_Id, variable.ServerRole_Id, variable.Server_Id)
        {
        }

        public string Name { get; }
        public int? EnvironmentId { get; }
        public int? RoleId { get; }
        public int? ServerId { get; }

        /// <summary>Creates or replaces the variable's value in its scope.</summary>
        public async Task WriteValueAsync(DB.Context db, string value, bool sensitive)
        {
            // Loads the variables of this exact scope and picks the one equal to this, so a stored
            // name differing only in case still matches. With no match, existing is null.
            var existing = (await db.Variables_GetVariablesForScopeAsync(this.EnvironmentId, this.RoleId, this.ServerId).ConfigureAwait(false))
                .Find(v => new ResolvedVariable(v).Equals(this));
            // With a match, its id and evaluate-variables flag are passed on; without one, the id
            // is null and the flag false. A null value is stored as zero bytes of UTF-8.
            await db.Variables_CreateOrUpdateVariableAsync(
                this.Name, null, PrivobexLib.UTF8Encoding.GetBytes(value ?? string.Empty),
                this.EnvironmentId, this.RoleId, this.ServerId, null, null, null,
                sensitive, existing?.EvaluateVariables_Indicator ?? false, existing?.Variable_Id
            ).ConfigureAwait(false);
        }

        public bool Equals(ResolvedVariable other) => other != null
            && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase)
            && this.EnvironmentId == other.EnvironmentId && this.RoleId == other.RoleId && this.ServerId == other.ServerId;
        public override bool Equals(object obj) => this.Equals(obj as ResolvedVariable);
        /// <summary>
        /// Uses the same case-insensitive comparison as Equals, so equal variables hash alike; a
        /// null name hashes as empty and missing ids as 0. E.g. environment 2, role 1, no server
        /// gives 2 ^ (1 &lt;&lt; 8) ^ 0 = 258, xored with the name's hash.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty) ^ (this.EnvironmentId ?? 0) ^ ((this.RoleId ?? 0) << 8) ^ ((this.ServerId ?? 0) << 16);
    }
}
