/*
 * Holds a fixed set of scope ids, each taken from the constructor and never changed afterwards.
 * Every parameter is optional, so callers pass only the scopes that apply by name, and the rest
 * stay null. Pipeline and stage are always null, and the cancellation token is always the default,
 * so no lookup made with this context scope can be cancelled.
 */
namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>
    /// The ids that scope a lookup of variables and other configuration (application group,
    /// application, deployable, execution, environment, server, promotion, server role, release,
    /// build); null where the scope does not apply.
    /// </summary>
    public sealed class SimpleBuildMasterContext : IBuildMasterContext
    {
        /// <summary>
        /// Arguments are positional in this order, so callers passing more than a few ids use named
        /// arguments to avoid setting the wrong scope.
        /// </summary>
        public SimpleBuildMasterContext(int? applicationGroupId = null, int? applicationId = null, int? deployableId = null, int? executionId = null, int? environmentId = null, int? serverId = null, int? promotionId = null, int? serverRoleId = null, int? releaseId = null, int? buildId = null, int? projectId = null)
        {
            this.ApplicationGroupId = applicationGroupId;
            this.ApplicationId = applicationId;
            this.DeployableId = deployableId;
            this.ExecutionId = executionId;
            this.EnvironmentId = environmentId;
            this.ServerId = serverId;
            this.PromotionId = promotionId;
            this.ServerRoleId = serverRoleId;
            this.ReleaseId = releaseId;
            this.BuildId = buildId;
            this.ProjectId = projectId;
        }

        public int? ApplicationGroupId { get; }
        public int? ApplicationId { get; }
        public int? DeployableId { get; }
        public int? ExecutionId { get; }
        public int? EnvironmentId { get; }
        public int? ServerId { get; }
        public int? PromotionId { get; }
        public int? ServerRoleId { get; }
        public int? ReleaseId { get; }
        public int? BuildId { get; }
        public int? ProjectId { get; }
        /// <summary>
        /// These two are fixed as null: no pipeline or stage can be given to this context, whatever
        /// the caller passes.
        /// </summary>
        public Rafts.RaftItemId PipelineId => null;
        public string PipelineStageName => null;
        /// <summary>
        /// The default token is CancellationToken.None, which never signals cancellation.
        /// </summary>
        public System.Threading.CancellationToken CancellationToken => default;
    }
}
