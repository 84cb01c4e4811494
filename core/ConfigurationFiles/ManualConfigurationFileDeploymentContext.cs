/*
 * Gives a hand-run deployment of a configuration file version its context: the version's
 * application group, application, deployable and environment plus a chosen server, with variables
 * resolved against those same ids.
 */
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.ConfigurationFiles
{
    /// <summary>
    /// The scope a configuration file version is deployed in by hand: its application and environment,
    /// on the chosen server; its variables are those of that scope.
    /// </summary>
    public sealed class ManualConfigurationFileDeploymentContext : IBuildMasterContext, IVariableEvaluationContext
    {
        private readonly SimpleBuildMasterContext context;
        private readonly BuildMasterVariableEvaluationContext variables;

        public ManualConfigurationFileDeploymentContext(ConfigurationFileVersions_Extended version, int serverId)
        {
            // All ids come from the version row except the server, which the caller picks.
            this.context = new SimpleBuildMasterContext(
                applicationGroupId: version.ApplicationGroup_Id,
                applicationId: version.Application_Id,
                deployableId: version.Deployable_Id,
                environmentId: version.Environment_Id,
                serverId: serverId);
            // Built once over the same context, so every variable lookup sees the ids this object
            // reports.
            this.variables = new BuildMasterVariableEvaluationContext(this.context, null);
        }

        public int? ApplicationGroupId => this.context.ApplicationGroupId;
        public int? ApplicationId => this.context.ApplicationId;
        public int? DeployableId => this.context.DeployableId;
        /// <summary>
        /// Nothing beyond the version's scope and the server is known here, so these members report
        /// null.
        /// </summary>
        public int? PromotionId => null;
        public int? ReleaseId => null;
        public int? BuildId => null;
        public RaftItemId PipelineId => null;
        public string PipelineStageName => null;
        public int? ProjectId => null;
        public int? EnvironmentId => this.context.EnvironmentId;
        public int? ServerId => this.context.ServerId;
        public int? ServerRoleId => null;
        public int? ExecutionId => null;
        /// <summary>
        /// The default token can never be cancelled, so work run with this context is not stopped
        /// through it.
        /// </summary>
        public CancellationToken CancellationToken => default;

        public Task<RuntimeValue> TryGetVariableValueAsync(RuntimeVariableName variableName) => this.variables.TryGetVariableValueAsync(variableName);
    }
}
