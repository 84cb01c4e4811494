using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>
    /// A build with what is done to it: promoting it to a stage of its pipeline and deploying it
    /// there. Reads and writes through the given context (per call when none is given).
    /// </summary>
    public sealed class BuildModel
    {
        private readonly DB.Context db;

        public BuildModel(int buildId)
            : this(buildId, null)
        {
        }
        public BuildModel(int buildId, DB.Context db)
            : this((db ?? DB.Context.Default).Builds_GetBuildSlimById(buildId), db)
        {
        }
        public BuildModel(Builds_Slim build)
            : this(build, null)
        {
        }
        private BuildModel(Builds_Slim build, DB.Context db)
        {
            this.Build = build;
            this.db = db ?? DB.Context.Default;
            this.releaseModel = new Lazy<ReleaseModel>(() => build?.Release_Id == null ? null : new ReleaseModel(build.Release_Id.Value, this.db));
            this.pipeline = new Lazy<PipelineLoadResults>(() =>
            {
                var pipelineId = this.Build == null ? null : RaftItemId.TryParse(RaftItemType.Pipeline, this.Build.Application_Id, this.Build.Pipeline_Name);
                return pipelineId == null ? new PipelineLoadResults(null, null, "The build has no pipeline.") : PipelineCache.GetPipeline(pipelineId);
            });
            this.promotions = new Lazy<List<BuildPromotions_Extended>>(() => this.Build == null ? new List<BuildPromotions_Extended>() : this.db.Builds_GetBuildPromotions(this.Build.Build_Id));
            this.scheduled = new Lazy<List<BuildPromotionsScheduled_Extended>>(() => this.Build == null ? new List<BuildPromotionsScheduled_Extended>() : this.db.Promotions_GetScheduledPromotions(this.Build.Build_Id));
            this.approvals = new Lazy<List<PromotionApprovals>>(() => this.Build == null ? new List<PromotionApprovals>() : this.db.Promotions_GetApprovals(this.Build.Build_Id));
            this.stageExecutions = new Lazy<List<PipelineStageDeploymentExecutions_Extended>>(() => this.Build == null ? new List<PipelineStageDeploymentExecutions_Extended>() : this.db.Builds_GetStageExecutions(this.Build.Build_Id));
            this.targetExecutions = new Lazy<List<PipelineStageTargetExecutions_Extended>>(() => this.Build == null ? new List<PipelineStageTargetExecutions_Extended>() : this.db.Builds_GetTargetExecutions(this.Build.Build_Id));
            this.artifacts = new Lazy<List<BuildArtifacts_Extended>>(() => this.Build == null ? new List<BuildArtifacts_Extended>() : this.db.Artifacts_GetBuildArtifacts(this.Build.Build_Id));
            this.packages = new Lazy<List<BuildPackages_Extended>>(() => this.Build == null ? new List<BuildPackages_Extended>() : this.db.Packages_GetPackages(this.Build.Build_Id));
            this.containers = new Lazy<List<Containers_Extended>>(() => this.Build == null ? new List<Containers_Extended>() : this.db.Containers_GetContainers(this.Build.Build_Id));
            this.variables = new Lazy<List<BuildVariables>>(() => this.Build == null ? new List<BuildVariables>() : this.db.Variables_GetBuildVariables(this.Build.Build_Id));
        }

        private readonly Lazy<ReleaseModel> releaseModel;
        private readonly Lazy<PipelineLoadResults> pipeline;
        private readonly Lazy<List<BuildPromotions_Extended>> promotions;
        private readonly Lazy<List<BuildPromotionsScheduled_Extended>> scheduled;
        private readonly Lazy<List<PromotionApprovals>> approvals;
        private readonly Lazy<List<PipelineStageDeploymentExecutions_Extended>> stageExecutions;
        private readonly Lazy<List<PipelineStageTargetExecutions_Extended>> targetExecutions;
        private readonly Lazy<List<BuildArtifacts_Extended>> artifacts;
        private readonly Lazy<List<BuildPackages_Extended>> packages;
        private readonly Lazy<List<BuildVariables>> variables;
        private readonly Lazy<List<Containers_Extended>> containers;

        /// <summary>
        /// The build with everything the build page shows of it read at once. (PostgreSQL reads
        /// only committed rows, so the rows are those committed so far.)
        /// </summary>
        public static BuildModel PreloadWithUncommittedData(int buildId)
        {
            var model = new BuildModel(buildId);
            _ = model.BuildPromotions;
            _ = model.ScheduledBuildPromotions;
            _ = model.BuildApprovalsReceived;
            _ = model.StageExecutions;
            _ = model.TargetExecutions;
            _ = model.BuildArtifacts;
            _ = model.Packages;
            _ = model.BuildVariables;
            _ = model.Containers;
            return model;
        }

        /// <summary>
        /// Creates an active build of the application, in its release of that number (none when
        /// null), with the pipeline given (the release's when null) and the variable values, and
        /// returns it.
        /// </summary>
        /// <exception cref="InvalidOperationException">The application or release was not found, or the release is not active.</exception>
        public static async Task<BuildModel> CreateBuildAsync(int? applicationId, string releaseNumber, string buildNumber, string pipelineName, IEnumerable<KeyValuePair<string, string>> variables, DB.Context context = null)
        {
            var db = context ?? DB.Context.Default;
            if (applicationId == null)
                throw new InvalidOperationException("An application must be specified.");

            int? releaseId = null;
            if (!string.IsNullOrEmpty(releaseNumber))
            {
                var release = db.Releases_GetReleaseSlim(applicationId, releaseNumber)
                    ?? throw new InvalidOperationException($"Release {releaseNumber} was not found.");
                if (release.ReleaseStatus_Name != Data.Domains.ReleaseStatus.Active)
                    throw new InvalidOperationException($"Release {releaseNumber} is not active.");
                releaseId = release.Release_Id;
                if (string.IsNullOrEmpty(pipelineName))
                    pipelineName = null;
            }
            else if (string.IsNullOrEmpty(pipelineName))
            {
                throw new InvalidOperationException("A build with no release must have a pipeline.");
            }

            if (string.IsNullOrEmpty(buildNumber))
            {
                var last = db.Builds_GetBuildsSlim(applicationId, releaseNumber, null, null).FirstOrDefault(b => releaseId != null || b.Release_Id == null);
                buildNumber = ((int.TryParse(last?.Build_Number, out int n) ? n : 0) + 1).ToString();
            }

            int buildId = db.Builds_CreateBuild(applicationId.Value, releaseId, buildNumber, pipelineName);
            foreach (var v in variables ?? Enumerable.Empty<KeyValuePair<string, string>>())
                await db.Variables_CreateOrUpdateBuildVariableAsync(buildId, v.Key, "S", Encoding.UTF8.GetBytes(v.Value ?? string.Empty), false, false).ConfigureAwait(false);

            return new BuildModel(buildId, context);
        }

        /// <summary>The build, or null when there is no such build.</summary>
        public Builds_Slim Build { get; }
        /// <summary>The build's release, or null for a build with no release.</summary>
        public ReleaseModel ReleaseModel => this.releaseModel.Value;
        /// <summary>The release template of the build's release, or null.</summary>
        public Applications.ReleaseTemplate ReleaseTemplate => this.ReleaseModel?.ReleaseTemplate;
        public int BuildId => this.Build.Build_Id;
        /// <summary>The build's pipeline as loaded (with the error when it can't be).</summary>
        public PipelineLoadResults PipelineLoadResults => this.pipeline.Value;
        /// <summary>The build's pipeline, or null when it can't be loaded.</summary>
        public Pipeline Pipeline => this.PipelineLoadResults.Pipeline;
        /// <summary>The build's promotions, oldest first.</summary>
        public List<BuildPromotions_Extended> BuildPromotions => this.promotions.Value;
        public List<BuildPromotionsScheduled_Extended> ScheduledBuildPromotions => this.scheduled.Value;
        public List<PromotionApprovals> BuildApprovalsReceived => this.approvals.Value;
        public List<PipelineStageDeploymentExecutions_Extended> StageExecutions => this.stageExecutions.Value;
        public List<PipelineStageTargetExecutions_Extended> TargetExecutions => this.targetExecutions.Value;
        public List<BuildArtifacts_Extended> BuildArtifacts => this.artifacts.Value;
        public List<BuildPackages_Extended> Packages => this.packages.Value;
        public List<BuildVariables> BuildVariables => this.variables.Value;
        public List<Containers_Extended> Containers => this.containers.Value;

        /// <summary>
        /// The manual approvals the stage's gate asks for, users' then groups', with the approvals
        /// the build received for each (matched by the requirement's position in this list).
        /// </summary>
        public IList<ManualApprovalStatus> GetManualApprovalStatus(PipelineStage stage)
        {
            var received = this.BuildApprovalsReceived.Where(a => string.Equals(a.PipelineStage_Name, stage.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            var list = new List<ManualApprovalStatus>();
            foreach (var user in stage.Gate.UserApprovals)
                list.Add(new ManualApprovalStatus(user, null, received.Where(a => a.Requirement_Index == list.Count)));
            foreach (var group in stage.Gate.GroupApprovals)
                list.Add(new ManualApprovalStatus(null, group, received.Where(a => a.Requirement_Index == list.Count)));
            return list;
        }

        /// <summary>How far the build meets the stage gate's manual approvals and automated checks.</summary>
        public BuildApprovalStatus GetApprovalStatus(PipelineStage stage)
        {
            var checks = new List<BuildApprovalStatus.AutomatedCheckStatus>();
            var gateChecks = stage.Gate.AutomatedChecks;
            if (gateChecks.Tests != UnitTestRequirements.None)
            {
                var results = this.Build == null ? new List<BuildTestResults_TestGroupResults>() : this.db.BuildTestResults_GetTestGroupResultsForBuild(this.Build.Build_Id);
                int total = results.Sum(r => r.Total_Tests ?? 0), passed = results.Sum(r => r.Passed_Tests ?? 0), failed = results.Sum(r => r.Failed_Tests ?? 0);
                var state = total == 0 ? PromotionRequirementState.Unknown
                    : gateChecks.Tests == UnitTestRequirements.Strict ? (passed == total ? PromotionRequirementState.Passed : PromotionRequirementState.Failed)
                    : (failed == 0 ? PromotionRequirementState.Passed : PromotionRequirementState.Failed);
                checks.Add(new BuildApprovalStatus.AutomatedCheckStatus(state, (gateChecks.Tests == UnitTestRequirements.Strict ? "All unit tests pass" : "No unit tests fail") + $" ({passed}/{total} passed)"));
            }
            if (gateChecks.Issues.Closed || gateChecks.Issues.Statuses.Any())
                checks.Add(new BuildApprovalStatus.AutomatedCheckStatus(PromotionRequirementState.Unknown, gateChecks.Issues.Closed ? "All issues are closed" : "All issues are in status " + string.Join(", ", gateChecks.Issues.Statuses)));
            if (!string.IsNullOrWhiteSpace(gateChecks.Variables))
                checks.Add(new BuildApprovalStatus.AutomatedCheckStatus(PromotionRequirementState.Unknown, "Variables: " + gateChecks.Variables));

            return new BuildApprovalStatus(this.GetManualApprovalStatus(stage), checks);
        }

        /// <summary>Whether now is within one of the stage's deployment windows.</summary>
        public DeploymentWindowStatus GetDeploymentWindowStatus(PipelineStage stage) => new DeploymentWindowStatus(stage.Gate.DeploymentWindows, DateTime.Now);

        /// <summary>Whether the signed-in user may deploy the build to the stage of its pipeline.</summary>
        public bool CanPerformDeploy(string stageName) =>
            this.Build != null && this.Pipeline?.TryGetStage(stageName) != null
            && WebUserContext.CanPerformTask(BuildMasterSecuredTask.PromoteBuild, applicationId: this.Build.Application_Id);

        /// <summary>Whether the signed-in user may force the build into the stage, past its rules.</summary>
        public bool CanPerformForce(string stageName) =>
            this.Build != null && this.Pipeline?.TryGetStage(stageName) != null
            && WebUserContext.CanPerformTask(BuildMasterSecuredTask.DeployReleaseOverrideLock, applicationId: this.Build.Application_Id);

        /// <summary>
        /// Whether the build may be promoted to the stage now: it is active, the stage is its
        /// pipeline's first or the one after the stage the build is in (whose latest promotion is
        /// completed, or overridden to completed) when the pipeline enforces its stage order, the
        /// stage's manual approvals are met and now is within its deployment windows; else why not.
        /// </summary>
        public bool CanPromote(string stageName, out string reason)
        {
            reason = null;
            if (this.Build == null)
                reason = "The build was not found.";
            else if (this.Build.BuildStatus_Name != Data.Domains.BuildStatus.Active)
                reason = $"Build {this.Build.Build_Number} is {this.Build.BuildStatus_Name?.ToLowerInvariant()}.";
            else if (this.Pipeline == null)
                reason = $"Pipeline {this.Build.Pipeline_Name} could not be loaded.";
            else
            {
                int index = this.Pipeline.Stages.FindIndex(s => string.Equals(s.Name, stageName, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                    reason = $"Pipeline {this.Pipeline.Name} has no stage named {stageName}.";
                else if (this.Pipeline.EnforceStageSequence && index > 0 && !string.Equals(this.Build.Latest_PipelineStage_Name, this.Pipeline.Stages[index - 1].Name, StringComparison.OrdinalIgnoreCase))
                    reason = $"Build {this.Build.Build_Number} must be in stage {this.Pipeline.Stages[index - 1].Name} before it can be promoted to {this.Pipeline.Stages[index].Name}.";
                else if (this.Pipeline.EnforceStageSequence && index > 0 && this.BuildPromotions.LastOrDefault(p => string.Equals(p.PipelineStage_Name, this.Pipeline.Stages[index - 1].Name, StringComparison.OrdinalIgnoreCase)) is var previous
                    && previous?.PromotionStatus_Name != "Completed")
                    reason = $"Build {this.Build.Build_Number}'s deployment to stage {this.Pipeline.Stages[index - 1].Name} is {previous?.PromotionStatus_Name ?? "missing"}; it must be completed (or its status overridden) before the build can be promoted to {this.Pipeline.Stages[index].Name}.";
                else if (this.GetManualApprovalStatus(this.Pipeline.Stages[index]).Any(a => !a.IsMet))
                    reason = $"Build {this.Build.Build_Number} has not received the manual approvals that stage {this.Pipeline.Stages[index].Name} requires.";
                else if (!this.GetDeploymentWindowStatus(this.Pipeline.Stages[index]).IsEligible)
                    reason = $"The current time is not within a deployment window of stage {this.Pipeline.Stages[index].Name}.";
            }

            return reason == null;
        }

        /// <summary>
        /// Promotes the build to the stage and returns the promotion's id. Unless
        /// <paramref name="force"/>, the build must be promotable there now (<see cref="CanPromote"/>:
        /// stage order, the gate's manual approvals, deployment windows). The promoter is
        /// <paramref name="userName"/>, or the current user when it is null.
        /// </summary>
        /// <exception cref="InvalidOperationException">The build can't be promoted to the stage.</exception>
        public async Task<int> PromoteBuildAsync(string stageName, string comments = null, bool force = false, string userName = null)
        {
            var build = this.Build ?? throw new InvalidOperationException("The build was not found.");
            var pipeline = await this.LoadPipelineAsync().ConfigureAwait(false);

            int index = pipeline.Stages.FindIndex(s => string.Equals(s.Name, stageName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new InvalidOperationException($"Pipeline {pipeline.Name} has no stage named {stageName}.");
            var stage = pipeline.Stages[index];

            if (!force && !this.CanPromote(stage.Name, out var reason))
                throw new InvalidOperationException(reason);

            int furthestIndex = pipeline.Stages.FindIndex(s => string.Equals(s.Name, build.Furthest_PipelineStage_Name, StringComparison.OrdinalIgnoreCase));
            string furthest = index > furthestIndex ? stage.Name : pipeline.Stages[furthestIndex].Name;

            int promotionId = await this.db.Builds_PromoteBuildAsync(build.Build_Id, stage.Name, comments, force, userName ?? CurrentUserName, furthest).ConfigureAwait(false);
            build.Latest_PipelineStage_Name = stage.Name;
            build.Furthest_PipelineStage_Name = furthest;
            return promotionId;
        }

        /// <summary>
        /// Creates the pending deployment of the build's promotion to its stage, to start at
        /// <paramref name="startTime"/> (now when null) with the given variable values, and returns
        /// the execution's id, created by <paramref name="userName"/> (the current user when null).
        /// </summary>
        /// <exception cref="InvalidOperationException">The build has no such promotion.</exception>
        public async Task<int> DeployBuildAsync(int promotionId, IDictionary<string, string> variables = null, DateTime? startTime = null, string userName = null)
        {
            var build = this.Build ?? throw new InvalidOperationException("The build was not found.");
            var executionId = await this.db.Builds_CreatePipelineStageDeploymentExecutionAsync(build.Build_Id, promotionId, startTime, userName ?? CurrentUserName, variables).ConfigureAwait(false);
            return executionId ?? throw new InvalidOperationException($"Build {build.Build_Number} has no promotion {promotionId}.");
        }

        private static string CurrentUserName => UserContext.Current.IsAnonymous ? null : UserContext.Current.UserInfo.Name;

        private async Task<Pipeline> LoadPipelineAsync()
        {
            var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, this.Build.Application_Id, this.Build.Pipeline_Name)
                ?? throw new InvalidOperationException($"Build {this.Build.Build_Number} has no pipeline.");

            var result = await Pipeline.LoadFromRaftAsync(pipelineId).ConfigureAwait(false);
            return result.Pipeline ?? throw new InvalidOperationException(result.Error);
        }
    }
}
