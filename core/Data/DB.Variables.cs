/*
 * Stores and reads scoped, release and build variables, plus the renderers kept per variable name,
 * using PostgreSQL statements. Each static DB method forwards its arguments unchanged to
 * Context.Default. Each Context method runs one SQL string through Query, QueryFirst, Scalar or
 * Execute or their async forms, and sync and async twins share the same constant. Scoped variables
 * are identified by id, or by name together with six nullable scope ids, where a null id matches
 * only a null column. Release and build variables are identified by their owner id and the
 * lowercased name, so names that differ only in case map to the same row.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Returns the variables of every scope, sorted by name and then by id, so equal names from
        /// different scopes keep a fixed order.
        /// </summary>
        public static List<Tables.Variables> Variables_GetVariables() => Context.Default.Variables_GetVariables();
        public static Tables.Variables Variables_GetVariable(int? Variable_Id) => Context.Default.Variables_GetVariable(Variable_Id);
        /// <summary>
        /// Null ids are not wildcards: each one matches only variables whose column is also null,
        /// so a call with no arguments returns the variables with no scope, not all variables.
        /// </summary>
        public static List<Tables.Variables> Variables_GetVariablesForScope(int? environmentId = null, int? serverRoleId = null, int? serverId = null, int? applicationGroupId = null, int? applicationId = null, int? deployableId = null)
            => Context.Default.Variables_GetVariablesForScope(environmentId, serverRoleId, serverId, applicationGroupId, applicationId, deployableId);
        public static Task<List<Tables.Variables>> Variables_GetVariablesForScopeAsync(int? environmentId = null, int? serverRoleId = null, int? serverId = null, int? applicationGroupId = null, int? applicationId = null, int? deployableId = null)
            => Context.Default.Variables_GetVariablesForScopeAsync(environmentId, serverRoleId, serverId, applicationGroupId, applicationId, deployableId);
        /// <summary>
        /// Takes the flags as YNIndicator; the Context overload turns each one into a bool with an
        /// explicit cast and then runs the same statement as the bool overload.
        /// </summary>
        public static int Variables_CreateOrUpdateVariable(string variableName, string variableFunction, byte[] variableValue, int? environmentId = null, int? serverRoleId = null, int? serverId = null, int? applicationGroupId = null, int? applicationId = null, int? deployableId = null, YNIndicator sensitive = default, YNIndicator evaluateVariables = default, int? variableId = null)
            => Context.Default.Variables_CreateOrUpdateVariable(variableName, variableFunction, variableValue, environmentId, serverRoleId, serverId, applicationGroupId, applicationId, deployableId, sensitive, evaluateVariables, variableId);
        /// <summary>
        /// Bool-flag form, in which both flags are required; variableId stays optional, and null
        /// means the name and the six scope ids decide between update and insert.
        /// </summary>
        public static int Variables_CreateOrUpdateVariable(string variableName, string variableFunction, byte[] variableValue, int? environmentId, int? serverRoleId, int? serverId, int? applicationGroupId, int? applicationId, int? deployableId, bool sensitive, bool evaluateVariables, int? variableId = null)
            => Context.Default.Variables_CreateOrUpdateVariable(variableName, variableFunction, variableValue, environmentId, serverRoleId, serverId, applicationGroupId, applicationId, deployableId, sensitive, evaluateVariables, variableId);
        /// <summary>
        /// Async form of the bool overload; it resolves to the single id returned by the
        /// create-or-update statement.
        /// </summary>
        public static Task<int> Variables_CreateOrUpdateVariableAsync(string variableName, string variableFunction, byte[] variableValue, int? environmentId, int? serverRoleId, int? serverId, int? applicationGroupId, int? applicationId, int? deployableId, bool sensitive, bool evaluateVariables, int? variableId = null)
            => Context.Default.Variables_CreateOrUpdateVariableAsync(variableName, variableFunction, variableValue, environmentId, serverRoleId, serverId, applicationGroupId, applicationId, deployableId, sensitive, evaluateVariables, variableId);
        /// <summary>
        /// Deletes by id only; an id with no row deletes nothing.
        /// </summary>
        public static void Variables_DeleteVariable(int Variable_Id) => Context.Default.Variables_DeleteVariable(Variable_Id);
        public static Task Variables_DeleteVariableAsync(int Variable_Id) => Context.Default.Variables_DeleteVariableAsync(Variable_Id);

        /// <summary>
        /// A null ReleaseId yields an empty list, because the equality in the query is never true
        /// for null.
        /// </summary>
        public static List<ReleaseVariables> Variables_GetReleaseVariables(int? ReleaseId) => Context.Default.Variables_GetReleaseVariables(ReleaseId);
        public static Task<List<ReleaseVariables>> Variables_GetReleaseVariablesAsync(int? ReleaseId) => Context.Default.Variables_GetReleaseVariablesAsync(ReleaseId);
        /// <summary>
        /// A null Sensitive stores false for a new row and keeps the stored flag on an existing
        /// one. Inherited defaults to false and is always written, so an update that omits it
        /// clears the flag.
        /// </summary>
        public static void Variables_CreateOrUpdateReleaseVariable(int ReleaseId, string VariableName, string VariableTypeCode, byte[] VariableValue, bool? Sensitive, bool Inherited = false)
            => Context.Default.Variables_CreateOrUpdateReleaseVariable(ReleaseId, VariableName, VariableTypeCode, VariableValue, Sensitive, Inherited);
        public static Task Variables_CreateOrUpdateReleaseVariableAsync(int ReleaseId, string VariableName, string VariableTypeCode, byte[] VariableValue, bool? Sensitive, bool Inherited = false)
            => Context.Default.Variables_CreateOrUpdateReleaseVariableAsync(ReleaseId, VariableName, VariableTypeCode, VariableValue, Sensitive, Inherited);
        /// <summary>The form the JSON release variable editor calls (by argument name).</summary>
        public static void Variables_CreateOrUpdateReleaseVariable(int ReleaseId, string VariableName, string VariableTypeCode, byte[] Value, bool Sensitive)
            => Context.Default.Variables_CreateOrUpdateReleaseVariable(ReleaseId, VariableName, VariableTypeCode, Value, Sensitive);
        /// <summary>
        /// Matches the name in any case, so deleting "ver" also removes a variable stored as "Ver";
        /// no match deletes nothing.
        /// </summary>
        public static void Variables_DeleteReleaseVariable(int ReleaseId, string VariableName) => Context.Default.Variables_DeleteReleaseVariable(ReleaseId, VariableName);
        public static Task Variables_DeleteReleaseVariableAsync(int ReleaseId, string VariableName) => Context.Default.Variables_DeleteReleaseVariableAsync(ReleaseId, VariableName);

        /// <summary>
        /// Same rules as the release variables, keyed by build id: a null BuildId returns an empty
        /// list.
        /// </summary>
        public static List<BuildVariables> Variables_GetBuildVariables(int? BuildId) => Context.Default.Variables_GetBuildVariables(BuildId);
        public static Task<List<BuildVariables>> Variables_GetBuildVariablesAsync(int? BuildId) => Context.Default.Variables_GetBuildVariablesAsync(BuildId);
        /// <summary>
        /// Same statement shape as the release setter: a null Sensitive keeps the stored flag or
        /// becomes false on insert, and Inherited always overwrites.
        /// </summary>
        public static void Variables_CreateOrUpdateBuildVariable(int BuildId, string VariableName, string VariableTypeCode, byte[] VariableValue, bool? Sensitive, bool Inherited = false)
            => Context.Default.Variables_CreateOrUpdateBuildVariable(BuildId, VariableName, VariableTypeCode, VariableValue, Sensitive, Inherited);
        public static Task Variables_CreateOrUpdateBuildVariableAsync(int BuildId, string VariableName, string VariableTypeCode, byte[] VariableValue, bool? Sensitive, bool Inherited = false)
            => Context.Default.Variables_CreateOrUpdateBuildVariableAsync(BuildId, VariableName, VariableTypeCode, VariableValue, Sensitive, Inherited);
        /// <summary>
        /// The name is matched in any case, as for release variables.
        /// </summary>
        public static void Variables_DeleteBuildVariable(int BuildId, string VariableName) => Context.Default.Variables_DeleteBuildVariable(BuildId, VariableName);
        public static Task Variables_DeleteBuildVariableAsync(int BuildId, string VariableName) => Context.Default.Variables_DeleteBuildVariableAsync(BuildId, VariableName);

        /// <summary>
        /// Renderers sorted by variable name; the group and application names come from left joins
        /// and are null when the renderer has no such scope.
        /// </summary>
        public static List<VariableValueRenderers_Extended> VariableValueRenderers_GetVariableValueRenderers() => Context.Default.VariableValueRenderers_GetVariableValueRenderers();
        public static Task<List<VariableValueRenderers_Extended>> VariableValueRenderers_GetVariableValueRenderersAsync() => Context.Default.VariableValueRenderers_GetVariableValueRenderersAsync();
        /// <summary>
        /// Returns the renderer with that id together with its application group and application
        /// names.
        /// </summary>
        public static VariableValueRenderers_Extended VariableValueRenderers_GetVariableValueRenderer(int? VariableValueRenderer_Id) => Context.Default.VariableValueRenderers_GetVariableValueRenderer(VariableValueRenderer_Id);
        public static Task<VariableValueRenderers_Extended> VariableValueRenderers_GetVariableValueRendererAsync(int? VariableValueRenderer_Id) => Context.Default.VariableValueRenderers_GetVariableValueRendererAsync(VariableValueRenderer_Id);
        public static Task VariableValueRenderers_DeleteVariableValueRendererAsync(int VariableValueRenderer_Id) => Context.Default.VariableValueRenderers_DeleteVariableValueRendererAsync(VariableValueRenderer_Id);
        /// <summary>
        /// A null VariableValueRenderer_Id inserts a new renderer and any other value updates that
        /// row; both branches return the id through RETURNING.
        /// </summary>
        public static int VariableValueRenderers_CreateOrUpdateVariableValueRenderer(string Variable_Name, int? ApplicationGroup_Id, int? Application_Id, string Render_Text, int? VariableValueRenderer_Id = null) => Context.Default.VariableValueRenderers_CreateOrUpdateVariableValueRenderer(Variable_Name, ApplicationGroup_Id, Application_Id, Render_Text, VariableValueRenderer_Id);

        partial class Context
        {
            /// <summary>
            /// Shared column list for scoped variables. The six LEFT JOINs add each scope's name
            /// beside its id, so a variable with a null scope id is still returned, with a null
            /// name. It has no WHERE or ORDER BY, and callers append their own.
            /// </summary>
            private const string VariableSelect = "SELECT v.Variable_Id, v.Variable_Name, v.Variable_Value, v.ValueType_Code, v.Sensitive_Indicator, v.EvaluateVariables_Indicator,"
                + " v.Environment_Id, e.Environment_Name, v.ServerRole_Id, r.ServerRole_Name, v.Server_Id, s.Server_Name, v.ApplicationGroup_Id, g.ApplicationGroup_Name,"
                + " v.Application_Id, a.Application_Name, v.Deployable_Id, d.Deployable_Name"
                + " FROM Variables v LEFT JOIN Environments e ON e.Environment_Id = v.Environment_Id LEFT JOIN ServerRoles r ON r.ServerRole_Id = v.ServerRole_Id"
                + " LEFT JOIN Servers s ON s.Server_Id = v.Server_Id LEFT JOIN ApplicationGroups g ON g.ApplicationGroup_Id = v.ApplicationGroup_Id"
                + " LEFT JOIN Applications a ON a.Application_Id = v.Application_Id LEFT JOIN Deployables d ON d.Deployable_Id = v.Deployable_Id";
            /// <summary>
            /// Exact-scope filter: IS NOT DISTINCT FROM counts two nulls as equal, so a null
            /// parameter matches a null column and nothing else, and the ::int casts give each
            /// parameter a type even when its value is null. With environmentId 3 and the rest
            /// null, a variable on environment 3 alone is returned, but one on environment 3 and
            /// application 7 is not. It ends in ORDER BY, so it must be the last text appended.
            /// </summary>
            private const string ScopeWhere = " WHERE v.Environment_Id IS NOT DISTINCT FROM @environmentId::int AND v.ServerRole_Id IS NOT DISTINCT FROM @serverRoleId::int AND v.Server_Id IS NOT DISTINCT FROM @serverId::int"
                + " AND v.ApplicationGroup_Id IS NOT DISTINCT FROM @applicationGroupId::int AND v.Application_Id IS NOT DISTINCT FROM @applicationId::int AND v.Deployable_Id IS NOT DISTINCT FROM @deployableId::int"
                + " ORDER BY v.Variable_Name";

            /// <summary>Every scoped variable (system ones included).</summary>
            public List<Tables.Variables> Variables_GetVariables() => this.Query<Tables.Variables>(VariableSelect + " ORDER BY v.Variable_Name, v.Variable_Id");
            /// <summary>
            /// Plain equality, so a null Variable_Id matches no row.
            /// </summary>
            public Tables.Variables Variables_GetVariable(int? Variable_Id) => this.QueryFirst<Tables.Variables>(VariableSelect + " WHERE v.Variable_Id = @Variable_Id", new { Variable_Id });

            /// <summary>The variables of exactly that scope: no ids are the system variables.</summary>
            public List<Tables.Variables> Variables_GetVariablesForScope(int? environmentId = null, int? serverRoleId = null, int? serverId = null, int? applicationGroupId = null, int? applicationId = null, int? deployableId = null)
                => this.Query<Tables.Variables>(VariableSelect + ScopeWhere, new { environmentId, serverRoleId, serverId, applicationGroupId, applicationId, deployableId });
            /// <summary>
            /// Runs the same text and parameters as the sync form.
            /// </summary>
            public Task<List<Tables.Variables>> Variables_GetVariablesForScopeAsync(int? environmentId = null, int? serverRoleId = null, int? serverId = null, int? applicationGroupId = null, int? applicationId = null, int? deployableId = null)
                => this.QueryAsync<Tables.Variables>(VariableSelect + ScopeWhere, new { environmentId, serverRoleId, serverId, applicationGroupId, applicationId, deployableId });

            /// <summary>
            /// Updates the variable of that id, else the one of that name in that scope, else adds it;
            /// returns its id.
            /// </summary>
            public int Variables_CreateOrUpdateVariable(string variableName, string variableFunction, byte[] variableValue, int? environmentId = null, int? serverRoleId = null, int? serverId = null, int? applicationGroupId = null, int? applicationId = null, int? deployableId = null, YNIndicator sensitive = default, YNIndicator evaluateVariables = default, int? variableId = null)
                => this.Variables_CreateOrUpdateVariable(variableName, variableFunction, variableValue, environmentId, serverRoleId, serverId, applicationGroupId, applicationId, deployableId, (bool)sensitive, (bool)evaluateVariables, variableId);
            /// <summary>
            /// Runs CreateOrUpdateVariableSql as a scalar; the statement yields one row, the id of
            /// the row it updated or inserted.
            /// </summary>
            public int Variables_CreateOrUpdateVariable(string variableName, string variableFunction, byte[] variableValue, int? environmentId, int? serverRoleId, int? serverId, int? applicationGroupId, int? applicationId, int? deployableId, bool sensitive, bool evaluateVariables, int? variableId = null)
                => this.Scalar<int>(CreateOrUpdateVariableSql, new { variableName, variableFunction, variableValue, environmentId, serverRoleId, serverId, applicationGroupId, applicationId, deployableId, sensitive, evaluateVariables, variableId });
            public Task<int> Variables_CreateOrUpdateVariableAsync(string variableName, string variableFunction, byte[] variableValue, int? environmentId, int? serverRoleId, int? serverId, int? applicationGroupId, int? applicationId, int? deployableId, bool sensitive, bool evaluateVariables, int? variableId = null)
                => this.ScalarAsync<int>(CreateOrUpdateVariableSql, new { variableName, variableFunction, variableValue, environmentId, serverRoleId, serverId, applicationGroupId, applicationId, deployableId, sensitive, evaluateVariables, variableId });
            /// <summary>
            /// The target CTE always yields one row. It holds the given variableId when that row
            /// exists, otherwise the id of the variable with the same name in any case and exactly
            /// the same six scope ids, otherwise null. If an id was found, upd rewrites that row,
            /// including its name casing and all six scope columns, so an update by id can move a
            /// variable to another scope; if not, ins adds a row. A null variableFunction is stored
            /// as 'S'. Example: if variableId 99 is absent and "path" exists with no scope, calling
            /// with "Path" and no scope updates and renames that row.
            /// </summary>
            private const string CreateOrUpdateVariableSql =
                "WITH target AS (SELECT COALESCE((SELECT Variable_Id FROM Variables WHERE Variable_Id = @variableId::int),"
                + "  (SELECT v.Variable_Id FROM Variables v WHERE lower(v.Variable_Name) = lower(@variableName)"
                + "   AND v.Environment_Id IS NOT DISTINCT FROM @environmentId::int AND v.ServerRole_Id IS NOT DISTINCT FROM @serverRoleId::int AND v.Server_Id IS NOT DISTINCT FROM @serverId::int"
                + "   AND v.ApplicationGroup_Id IS NOT DISTINCT FROM @applicationGroupId::int AND v.Application_Id IS NOT DISTINCT FROM @applicationId::int AND v.Deployable_Id IS NOT DISTINCT FROM @deployableId::int)) AS Variable_Id),"
                + " upd AS (UPDATE Variables v SET Variable_Name = @variableName, Variable_Value = @variableValue, ValueType_Code = COALESCE(@variableFunction, 'S'), Sensitive_Indicator = @sensitive,"
                + "  EvaluateVariables_Indicator = @evaluateVariables, Environment_Id = @environmentId, ServerRole_Id = @serverRoleId, Server_Id = @serverId, ApplicationGroup_Id = @applicationGroupId,"
                + "  Application_Id = @applicationId, Deployable_Id = @deployableId FROM target WHERE v.Variable_Id = target.Variable_Id RETURNING v.Variable_Id),"
                + " ins AS (INSERT INTO Variables (Variable_Name, Variable_Value, ValueType_Code, Sensitive_Indicator, EvaluateVariables_Indicator, Environment_Id, ServerRole_Id, Server_Id, ApplicationGroup_Id, Application_Id, Deployable_Id)"
                + "  SELECT @variableName, @variableValue, COALESCE(@variableFunction, 'S'), @sensitive, @evaluateVariables, @environmentId, @serverRoleId, @serverId, @applicationGroupId, @applicationId, @deployableId"
                + "  FROM target WHERE target.Variable_Id IS NULL RETURNING Variable_Id)"
                + " SELECT Variable_Id FROM upd UNION ALL SELECT Variable_Id FROM ins";

            /// <summary>
            /// Deleting an id that has no row is not an error; nothing changes.
            /// </summary>
            public void Variables_DeleteVariable(int Variable_Id) => this.Execute("DELETE FROM Variables WHERE Variable_Id = @Variable_Id", new { Variable_Id });
            public Task Variables_DeleteVariableAsync(int Variable_Id) => this.ExecuteAsync("DELETE FROM Variables WHERE Variable_Id = @Variable_Id", new { Variable_Id });

            /// <summary>
            /// Filters by release id and sorts by name; both the sync and async readers use it.
            /// </summary>
            private const string ReleaseVariableSelect = "SELECT Release_Id, Variable_Name, Variable_Value, ValueType_Code, Sensitive_Indicator, Inherited_Indicator FROM ReleaseVariables WHERE Release_Id = @ReleaseId ORDER BY Variable_Name";
            public List<ReleaseVariables> Variables_GetReleaseVariables(int? ReleaseId) => this.Query<ReleaseVariables>(ReleaseVariableSelect, new { ReleaseId });
            public Task<List<ReleaseVariables>> Variables_GetReleaseVariablesAsync(int? ReleaseId) => this.QueryAsync<ReleaseVariables>(ReleaseVariableSelect, new { ReleaseId });

            /// <summary>Sets the release's variable of that name (any case); a null sensitive flag keeps the stored one.</summary>
            public void Variables_CreateOrUpdateReleaseVariable(int ReleaseId, string VariableName, string VariableTypeCode, byte[] VariableValue, bool? Sensitive, bool Inherited = false)
                => this.Execute(SetReleaseVariableSql, new { ReleaseId, VariableName, VariableTypeCode, VariableValue, Sensitive, Inherited });
            public Task Variables_CreateOrUpdateReleaseVariableAsync(int ReleaseId, string VariableName, string VariableTypeCode, byte[] VariableValue, bool? Sensitive, bool Inherited = false)
                => this.ExecuteAsync(SetReleaseVariableSql, new { ReleaseId, VariableName, VariableTypeCode, VariableValue, Sensitive, Inherited });
            /// <summary>
            /// Upsert keyed on release id and lowercased name; PostgreSQL needs a unique index on
            /// exactly (Release_Id, lower(Variable_Name)) for this conflict target. On conflict,
            /// the new name casing, value, type and Inherited flag replace the stored ones, while
            /// Sensitive is kept when null. Example: with "Ver" stored as sensitive, setting "VER"
            /// with Sensitive null renames the row to "VER" and it stays sensitive. On insert, a
            /// null Sensitive becomes false and a null type becomes 'S'.
            /// </summary>
            private const string SetReleaseVariableSql = "INSERT INTO ReleaseVariables (Release_Id, Variable_Name, Variable_Value, ValueType_Code, Sensitive_Indicator, Inherited_Indicator)"
                + " VALUES (@ReleaseId, @VariableName, @VariableValue, COALESCE(@VariableTypeCode, 'S'), COALESCE(@Sensitive::boolean, FALSE), @Inherited)"
                + " ON CONFLICT (Release_Id, lower(Variable_Name)) DO UPDATE SET Variable_Name = EXCLUDED.Variable_Name, Variable_Value = EXCLUDED.Variable_Value, ValueType_Code = EXCLUDED.ValueType_Code,"
                + " Sensitive_Indicator = COALESCE(@Sensitive::boolean, ReleaseVariables.Sensitive_Indicator), Inherited_Indicator = EXCLUDED.Inherited_Indicator";
            /// <summary>The form the JSON release variable editor calls (by argument name).</summary>
            public void Variables_CreateOrUpdateReleaseVariable(int ReleaseId, string VariableName, string VariableTypeCode, byte[] Value, bool Sensitive)
                => this.Variables_CreateOrUpdateReleaseVariable(ReleaseId, VariableName, VariableTypeCode, Value, (bool?)Sensitive, false);
            /// <summary>
            /// Both release deletes share DeleteReleaseVariableSql.
            /// </summary>
            public void Variables_DeleteReleaseVariable(int ReleaseId, string VariableName) => this.Execute(DeleteReleaseVariableSql, new { ReleaseId, VariableName });
            public Task Variables_DeleteReleaseVariableAsync(int ReleaseId, string VariableName) => this.ExecuteAsync(DeleteReleaseVariableSql, new { ReleaseId, VariableName });
            /// <summary>
            /// Applying lower on both sides makes the match case-insensitive, in line with the
            /// upsert's conflict key.
            /// </summary>
            private const string DeleteReleaseVariableSql = "DELETE FROM ReleaseVariables WHERE Release_Id = @ReleaseId AND lower(Variable_Name) = lower(@VariableName)";

            /// <summary>
            /// Same shape as ReleaseVariableSelect; a null id returns no rows.
            /// </summary>
            private const string BuildVariableSelect = "SELECT Build_Id, Variable_Name, Variable_Value, ValueType_Code, Sensitive_Indicator, Inherited_Indicator FROM BuildVariables WHERE Build_Id = @BuildId ORDER BY Variable_Name";
            public List<BuildVariables> Variables_GetBuildVariables(int? BuildId) => this.Query<BuildVariables>(BuildVariableSelect, new { BuildId });
            public Task<List<BuildVariables>> Variables_GetBuildVariablesAsync(int? BuildId) => this.QueryAsync<BuildVariables>(BuildVariableSelect, new { BuildId });

            /// <summary>Sets the build's variable of that name (any case); a null sensitive flag keeps the stored one.</summary>
            public void Variables_CreateOrUpdateBuildVariable(int BuildId, string VariableName, string VariableTypeCode, byte[] VariableValue, bool? Sensitive, bool Inherited = false)
                => this.Execute(SetBuildVariableSql, new { BuildId, VariableName, VariableTypeCode, VariableValue, Sensitive, Inherited });
            public Task Variables_CreateOrUpdateBuildVariableAsync(int BuildId, string VariableName, string VariableTypeCode, byte[] VariableValue, bool? Sensitive, bool Inherited = false)
                => this.ExecuteAsync(SetBuildVariableSql, new { BuildId, VariableName, VariableTypeCode, VariableValue, Sensitive, Inherited });
            /// <summary>
            /// Same upsert as the release one, on BuildVariables. It conflicts on (Build_Id,
            /// lower(Variable_Name)), keeps Sensitive when null and sets it to false on insert,
            /// stores a null type as 'S', and always replaces Inherited.
            /// </summary>
            private const string SetBuildVariableSql = "INSERT INTO BuildVariables (Build_Id, Variable_Name, Variable_Value, ValueType_Code, Sensitive_Indicator, Inherited_Indicator)"
                + " VALUES (@BuildId, @VariableName, @VariableValue, COALESCE(@VariableTypeCode, 'S'), COALESCE(@Sensitive::boolean, FALSE), @Inherited)"
                + " ON CONFLICT (Build_Id, lower(Variable_Name)) DO UPDATE SET Variable_Name = EXCLUDED.Variable_Name, Variable_Value = EXCLUDED.Variable_Value, ValueType_Code = EXCLUDED.ValueType_Code,"
                + " Sensitive_Indicator = COALESCE(@Sensitive::boolean, BuildVariables.Sensitive_Indicator), Inherited_Indicator = EXCLUDED.Inherited_Indicator";
            public void Variables_DeleteBuildVariable(int BuildId, string VariableName) => this.Execute(DeleteBuildVariableSql, new { BuildId, VariableName });
            public Task Variables_DeleteBuildVariableAsync(int BuildId, string VariableName) => this.ExecuteAsync(DeleteBuildVariableSql, new { BuildId, VariableName });
            /// <summary>
            /// Case-insensitive match on the name within one build.
            /// </summary>
            private const string DeleteBuildVariableSql = "DELETE FROM BuildVariables WHERE Build_Id = @BuildId AND lower(Variable_Name) = lower(@VariableName)";

            /// <summary>
            /// Left joins keep renderers with no application group or application; callers append
            /// WHERE or ORDER BY.
            /// </summary>
            private const string RendererSelect = "SELECT r.VariableValueRenderer_Id, r.Variable_Name, r.ApplicationGroup_Id, g.ApplicationGroup_Name, r.Application_Id, a.Application_Name, r.Render_Text"
                + " FROM VariableValueRenderers r LEFT JOIN ApplicationGroups g ON g.ApplicationGroup_Id = r.ApplicationGroup_Id LEFT JOIN Applications a ON a.Application_Id = r.Application_Id";
            /// <summary>
            /// Returns every renderer ordered by variable name; the async twin uses the same text.
            /// </summary>
            public List<VariableValueRenderers_Extended> VariableValueRenderers_GetVariableValueRenderers() => this.Query<VariableValueRenderers_Extended>(RendererSelect + " ORDER BY r.Variable_Name");
            public Task<List<VariableValueRenderers_Extended>> VariableValueRenderers_GetVariableValueRenderersAsync() => this.QueryAsync<VariableValueRenderers_Extended>(RendererSelect + " ORDER BY r.Variable_Name");
            /// <summary>
            /// A null id matches no row, since the filter is plain equality.
            /// </summary>
            public VariableValueRenderers_Extended VariableValueRenderers_GetVariableValueRenderer(int? VariableValueRenderer_Id) => this.QueryFirst<VariableValueRenderers_Extended>(RendererSelect + " WHERE r.VariableValueRenderer_Id = @VariableValueRenderer_Id", new { VariableValueRenderer_Id });
            public Task<VariableValueRenderers_Extended> VariableValueRenderers_GetVariableValueRendererAsync(int? VariableValueRenderer_Id) => this.QueryFirstAsync<VariableValueRenderers_Extended>(RendererSelect + " WHERE r.VariableValueRenderer_Id = @VariableValueRenderer_Id", new { VariableValueRenderer_Id });
            /// <summary>
            /// Deletes by id; a missing id changes nothing.
            /// </summary>
            public Task VariableValueRenderers_DeleteVariableValueRendererAsync(int VariableValueRenderer_Id) => this.ExecuteAsync("DELETE FROM VariableValueRenderers WHERE VariableValueRenderer_Id = @VariableValueRenderer_Id", new { VariableValueRenderer_Id });

            /// <summary>Creates the renderer (no id) or updates it; returns its id.</summary>
            public int VariableValueRenderers_CreateOrUpdateVariableValueRenderer(string Variable_Name, int? ApplicationGroup_Id, int? Application_Id, string Render_Text, int? VariableValueRenderer_Id = null) => this.Scalar<int>(
                VariableValueRenderer_Id == null
                    ? "INSERT INTO VariableValueRenderers (Variable_Name, ApplicationGroup_Id, Application_Id, Render_Text) VALUES (@Variable_Name, @ApplicationGroup_Id, @Application_Id, @Render_Text) RETURNING VariableValueRenderer_Id"
                    : "UPDATE VariableValueRenderers SET Variable_Name = @Variable_Name, ApplicationGroup_Id = @ApplicationGroup_Id, Application_Id = @Application_Id, Render_Text = @Render_Text WHERE VariableValueRenderer_Id = @VariableValueRenderer_Id RETURNING VariableValueRenderer_Id",
                new { Variable_Name, ApplicationGroup_Id, Application_Id, Render_Text, VariableValueRenderer_Id });
        }
    }
}
