using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.ExecutionEngine;
using Privobex.Security;

namespace Privobex.BuildMaster.Util
{
    /// <summary>Reading entered variables, and who may manage variables of a scope.</summary>
    public static class Variables
    {
        /// <summary>
        /// The variable named <paramref name="name"/> ($name, @name, %name, or a bare name whose type
        /// comes from the value: @(...) a vector, %(...) a map, else a scalar) with the value's text.
        /// </summary>
        public static ExtractedVariableData ExtractVariableData(string name, string value)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A variable name is required.", nameof(name));

            name = name.Trim();
            value = value ?? string.Empty;

            var parsed = RuntimeVariableName.TryParse(name);
            if (parsed == null)
            {
                var trimmed = value.TrimStart();
                var type = trimmed.StartsWith("@(") ? RuntimeValueType.Vector : trimmed.StartsWith("%(") ? RuntimeValueType.Map : RuntimeValueType.Scalar;
                parsed = new RuntimeVariableName(name, type);
            }

            return new ExtractedVariableData(parsed, PrivobexLib.UTF8Encoding.GetBytes(value));
        }

        /// <summary>
        /// Whether the current user may manage variables of the scope: application variables (by
        /// group, application or deployable) need Variables_ManageApplication, infrastructure ones
        /// (by environment, server role or server) Variables_ManageInfrastructure, the rest
        /// Variables_ManageSystem.
        /// </summary>
        public static bool UserCanManage(IBuildMasterContext context)
        {
            bool hasApplicationScope = context.ApplicationGroupId != null || context.ApplicationId != null || context.DeployableId != null;
            bool hasInfrastructureScope = context.EnvironmentId != null || context.ServerRoleId != null || context.ServerId != null;

            if (hasApplicationScope && !hasInfrastructureScope)
            {
                var applicationId = context.ApplicationId;
                if (applicationId == null && context.DeployableId != null)
                    applicationId = DB.Applications_GetDeployable(context.DeployableId).FirstOrDefault()?.Application_Id;
                return WebUserContext.CanPerformTask(BuildMasterSecuredTask.Variables_ManageApplication, context.ApplicationGroupId, applicationId);
            }
            if (hasInfrastructureScope && !hasApplicationScope)
                return WebUserContext.CanPerformTask(BuildMasterSecuredTask.Variables_ManageInfrastructure, null, null, context.EnvironmentId, context.ServerId);

            return WebUserContext.CanPerformTask(BuildMasterSecuredTask.Variables_ManageSystem);
        }

        /// <summary>Refuses with HTTP 403 a user who may not manage variables of the scope.</summary>
        public static void ValidateManagePermissions(IBuildMasterContext context)
        {
            if (!UserCanManage(context))
                throw new HttpException(403, "You do not have permission to edit variables in this scope.");
        }
        public static void ValidateManagePermissions(Data.Tables.Variables variable)
        {
            ValidateManagePermissions(new Extensibility.SimpleBuildMasterContext(
                applicationGroupId: variable.ApplicationGroup_Id,
                applicationId: variable.Application_Id,
                deployableId: variable.Deployable_Id,
                environmentId: variable.Environment_Id,
                serverId: variable.Server_Id,
                serverRoleId: variable.ServerRole_Id));
        }
    }
}
