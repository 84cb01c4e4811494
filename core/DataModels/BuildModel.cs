using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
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
        }

        /// <summary>The build, or null when there is no such build.</summary>
        public Builds_Slim Build { get; }

        /// <summary>
        /// Promotes the build to the stage and returns the promotion's id. Unless
        /// <paramref name="force"/>, the stage must be the pipeline's first or the one after the
        /// stage the build is in.
        /// </summary>
        /// <exception cref="InvalidOperationException">The build can't be promoted to the stage.</exception>
        public async Task<int> PromoteBuildAsync(string stageName, string comments, bool force)
        {
            var build = this.Build ?? throw new InvalidOperationException("The build was not found.");
            var pipeline = await this.LoadPipelineAsync().ConfigureAwait(false);

            int index = pipeline.Stages.FindIndex(s => string.Equals(s.Name, stageName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new InvalidOperationException($"Pipeline {pipeline.Name} has no stage named {stageName}.");
            var stage = pipeline.Stages[index];

            if (!force && index > 0 && !string.Equals(build.Latest_PipelineStage_Name, pipeline.Stages[index - 1].Name, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Build {build.Build_Number} must be in stage {pipeline.Stages[index - 1].Name} before it can be promoted to {stage.Name}.");

            int furthestIndex = pipeline.Stages.FindIndex(s => string.Equals(s.Name, build.Furthest_PipelineStage_Name, StringComparison.OrdinalIgnoreCase));
            string furthest = index > furthestIndex ? stage.Name : pipeline.Stages[furthestIndex].Name;

            int promotionId = await this.db.Builds_PromoteBuildAsync(build.Build_Id, stage.Name, comments, force, CurrentUserName, furthest).ConfigureAwait(false);
            build.Latest_PipelineStage_Name = stage.Name;
            build.Furthest_PipelineStage_Name = furthest;
            return promotionId;
        }

        /// <summary>
        /// Creates the pending deployment of the build's promotion to its stage, to start at
        /// <paramref name="startTime"/> (now when null) with the given variable values, and returns
        /// the execution's id.
        /// </summary>
        /// <exception cref="InvalidOperationException">The build has no such promotion.</exception>
        public async Task<int> DeployBuildAsync(int promotionId, IDictionary<string, string> variables, DateTime? startTime)
        {
            var build = this.Build ?? throw new InvalidOperationException("The build was not found.");
            var executionId = await this.db.Builds_CreatePipelineStageDeploymentExecutionAsync(build.Build_Id, promotionId, startTime, CurrentUserName, variables).ConfigureAwait(false);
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
