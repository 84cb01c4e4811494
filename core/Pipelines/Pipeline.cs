using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// A pipeline: its stages, each with its gate and deploying to its targets, its variables and what
    /// happens after the final deployment. Stored as JSON in a raft.
    /// </summary>
    public sealed class Pipeline
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Color { get; set; }
        public bool Active { get; set; } = true;
        public bool EnforceStageSequence { get; set; } = true;
        public List<PipelineStage> Stages { get; set; } = new List<PipelineStage>();
        public Dictionary<string, VariableValueJsonModel> Variables { get; set; } = new Dictionary<string, VariableValueJsonModel>(StringComparer.OrdinalIgnoreCase);
        public PostDeploymentOptions PostDeploymentOptions { get; set; } = new PostDeploymentOptions();

        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented, settings);

        public static Pipeline FromJson(string json) => JsonConvert.DeserializeObject<Pipeline>(json, settings);
        /// <summary>The pipeline <paramref name="json"/> describes; throws when it is not a pipeline's JSON.</summary>
        public static Pipeline CreateFromJson(string json) => FromJson(json) ?? throw new JsonException("The pipeline's JSON is empty.");

        /// <summary>The stage of that name (any case); null when there is none.</summary>
        public PipelineStage TryGetStage(string stageName) => this.Stages.TryGetStage(stageName);

        /// <summary>
        /// Describes a target of a stage (its plan, environment and servers), or null when the stage or
        /// target is not in the pipeline.
        /// </summary>
        public string TryDescribeTarget(string stageName, int targetIndex)
        {
            var targets = this.TryGetStage(stageName)?.Targets;
            if (targets == null || targetIndex < 0 || targetIndex >= targets.Count)
                return null;

            var target = targets[targetIndex];
            var description = target.PlanName ?? "(no plan)";
            if (!string.IsNullOrEmpty(target.EnvironmentName))
                description += " in " + target.EnvironmentName;
            var servers = target.ServerNames.Concat(target.ServerRoleNames).Where(n => !string.IsNullOrEmpty(n)).ToList();
            if (servers.Count > 0)
                description += " on " + string.Join(", ", servers);
            return description;
        }
        /// <summary>The stage after <paramref name="stage"/>; null for the last stage or a stage not in the pipeline.</summary>
        public PipelineStage TryGetNextStage(PipelineStage stage)
        {
            int index = stage == null ? -1 : this.Stages.FindIndex(s => string.Equals(s.Name, stage.Name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < this.Stages.Count ? this.Stages[index + 1] : null;
        }
        public PipelineStage TryGetNextStage(string stageName) => this.TryGetNextStage(this.TryGetStage(stageName));

        /// <summary>Moves <paramref name="stage"/> to position <paramref name="sequence"/> (0 first; past the end means last).</summary>
        public void ResequenceStage(PipelineStage stage, int sequence) => Move(this.Stages, stage, sequence);
        /// <summary>Moves <paramref name="target"/> to position <paramref name="sequence"/> of the stage's targets.</summary>
        public void ResequenceTarget(PipelineStage stage, PipelineStageTarget target, int sequence) => Move(stage.Targets, target, sequence);

        private static void Move<T>(List<T> list, T item, int sequence)
        {
            if (!list.Remove(item))
                throw new ArgumentException("The item is not in the list.");
            list.Insert(Math.Max(0, Math.Min(sequence, list.Count)), item);
        }

        /// <summary>
        /// The pipeline's errors (it can't be used) and warnings (it will likely misbehave):
        /// a name, unique non-empty stage names, each target with an environment and a script, and
        /// environments and servers that exist.
        /// </summary>
        public PipelineValidationResults ValidatePipeline(RaftItemId pipelineId)
        {
            var errors = new List<string>();
            var warnings = new List<string>();

            if (string.IsNullOrWhiteSpace(this.Name))
                errors.Add("The pipeline has no name.");
            if (this.Stages.Count == 0)
                warnings.Add("The pipeline has no stages.");

            foreach (var group in this.Stages.GroupBy(s => s.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                errors.Add($"There is more than one stage named \"{group.Key}\".");

            var environments = new HashSet<string>(Data.DB.Environments_GetEnvironments().Select(e => e.Environment_Name), StringComparer.OrdinalIgnoreCase);
            foreach (var stage in this.Stages)
            {
                if (string.IsNullOrWhiteSpace(stage.Name))
                {
                    errors.Add("A stage has no name.");
                    continue;
                }
                if (stage.Targets.Count == 0)
                    warnings.Add($"Stage \"{stage.Name}\" has no deployment targets.");

                foreach (var target in stage.Targets)
                {
                    if (string.IsNullOrEmpty(target.PlanName))
                        errors.Add($"A target of stage \"{stage.Name}\" has no script.");
                    if (string.IsNullOrEmpty(target.EnvironmentName))
                        warnings.Add($"A target of stage \"{stage.Name}\" has no environment.");
                    else if (!environments.Contains(target.EnvironmentName))
                        warnings.Add($"Stage \"{stage.Name}\" targets environment \"{target.EnvironmentName}\", which does not exist.");
                    if (target.DefaultServerContext == DefaultTargetServerContext.ServerPool && target.ServerRoleNames.Count != 1)
                        errors.Add($"A server-pool target of stage \"{stage.Name}\" must name exactly one server role.");
                }
            }

            return new PipelineValidationResults(errors, warnings);
        }

        /// <summary>Reads the pipeline item (see <see cref="LoadFromRaftAsync"/>).</summary>
        public static PipelineLoadResults LoadFromRaft(RaftItemId pipelineId) => LoadFromRaftAsync(pipelineId).GetAwaiter().GetResult();

        /// <summary>
        /// Reads the pipeline item; the result's Pipeline is null when the item is missing or is
        /// not a valid pipeline, and Error then says why.
        /// </summary>
        public static async Task<PipelineLoadResults> LoadFromRaftAsync(RaftItemId pipelineId)
        {
            using (var source = new RaftItemSource())
            {
                var item = await source.GetItemAsync(pipelineId).ConfigureAwait(false);
                return FromLoadResults(pipelineId, item);
            }
        }

        /// <summary>The pipeline in an item already read.</summary>
        public static PipelineLoadResults FromLoadResults(RaftItemId pipelineId, RaftItemLoadResults item)
        {
            if (!item.Exists)
                return new PipelineLoadResults(pipelineId, null, item.Error ?? $"Pipeline {pipelineId.ToAppRelativeId()} was not found.");

            try
            {
                using (var reader = new StreamReader(item.Item.OpenRead()))
                {
                    var pipeline = FromJson(reader.ReadToEnd());
                    if (pipeline == null)
                        return new PipelineLoadResults(pipelineId, null, $"Pipeline {pipelineId.ToAppRelativeId()} is empty.", item.Item);
                    if (string.IsNullOrEmpty(pipeline.Name))
                        pipeline.Name = pipelineId.ItemName;
                    return new PipelineLoadResults(pipelineId, pipeline, null, item.Item);
                }
            }
            catch (JsonException ex)
            {
                return new PipelineLoadResults(pipelineId, null, $"Pipeline {pipelineId.ToAppRelativeId()} is not valid: {ex.Message}", item.Item);
            }
        }
    }

    public sealed class PipelineStage
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public PipelineStageGate Gate { get; set; } = new PipelineStageGate();
        public List<PipelineStageTarget> Targets { get; set; } = new List<PipelineStageTarget>();
        public TargetExecutionMode TargetExecutionMode { get; set; }
        /// <summary>Deploy to the next stage as soon as a build enters this one.</summary>
        public bool AutoPromote { get; set; }
        /// <summary>Whether builds that entered this stage earlier stay active when a new one enters (null: the default, no).</summary>
        public bool? AllowMultipleActiveBuilds { get; set; }
        /// <summary>OtterScript run before the targets are deployed.</summary>
        public List<string> PreDeploymentSteps { get; set; } = new List<string>();
        public List<PipelinePostDeploymentStep> PostDeploymentSteps { get; set; } = new List<PipelinePostDeploymentStep>();
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<Extensibility.EventListeners.EventListenerBase> PostDeploymentEventListeners { get; set; } = new List<Extensibility.EventListeners.EventListenerBase>();
        public Dictionary<string, VariableValueJsonModel> Variables { get; set; } = new Dictionary<string, VariableValueJsonModel>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class PipelineStageTarget
    {
        public string EnvironmentName { get; set; }
        public string PlanName { get; set; }
        public DefaultTargetServerContext DefaultServerContext { get; set; }
        public List<string> ServerNames { get; set; } = new List<string>();
        public List<string> ServerRoleNames { get; set; } = new List<string>();
    }

    /// <summary>
    /// Where a target's script runs: no server, the listed servers, every server of the listed
    /// roles, every server of the environment, or one server taken from a role's pool. The pages
    /// name the same values differently (Servers, ServerRoles, RoleAndGroup, ServerGroup, Pool, Roles).
    /// </summary>
    public enum DefaultTargetServerContext
    {
        None,
        Server,
        Servers = Server,
        Role,
        ServerRoles = Role,
        RoleAndGroup = Role,
        Environment,
        ServerGroup = Environment,
        ServerPool,
        Pool = ServerPool,
        Roles = ServerPool
    }
}
