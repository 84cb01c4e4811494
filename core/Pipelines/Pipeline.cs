using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex.BuildMaster.Rafts;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// A pipeline: its stages, each deploying to its targets. Stored as JSON in a raft.
    /// </summary>
    public sealed class Pipeline
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Color { get; set; }
        public List<PipelineStage> Stages { get; set; } = new List<PipelineStage>();

        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);

        public static Pipeline FromJson(string json) => JsonConvert.DeserializeObject<Pipeline>(json);

        /// <summary>
        /// Reads the pipeline item; the result's Pipeline is null when the item is missing or is
        /// not a valid pipeline, and Error then says why.
        /// </summary>
        public static async Task<PipelineLoadResult> LoadFromRaftAsync(RaftItemId pipelineId)
        {
            using (var source = new RaftItemSource())
            {
                var item = await source.GetItemAsync(RaftItemType.Pipeline, pipelineId.ApplicationId, pipelineId.ToString(), null).ConfigureAwait(false);
                if (!item.Exists)
                    return new PipelineLoadResult(null, $"Pipeline {pipelineId} was not found.");

                try
                {
                    using (var reader = new StreamReader(item.Item.OpenRead()))
                    {
                        var pipeline = FromJson(reader.ReadToEnd());
                        if (pipeline == null)
                            return new PipelineLoadResult(null, $"Pipeline {pipelineId} is empty.");
                        if (string.IsNullOrEmpty(pipeline.Name))
                            pipeline.Name = pipelineId.ItemName;
                        return new PipelineLoadResult(pipeline, null);
                    }
                }
                catch (JsonException ex)
                {
                    return new PipelineLoadResult(null, $"Pipeline {pipelineId} is not valid: {ex.Message}");
                }
            }
        }
    }

    public sealed class PipelineLoadResult
    {
        public PipelineLoadResult(Pipeline pipeline, string error)
        {
            this.Pipeline = pipeline;
            this.Error = error;
        }

        public Pipeline Pipeline { get; }
        public string Error { get; }
    }

    public sealed class PipelineStage
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<PipelineStageTarget> Targets { get; set; } = new List<PipelineStageTarget>();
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
    /// roles, every server of the environment, or one server taken from a role's pool.
    /// </summary>
    public enum DefaultTargetServerContext
    {
        None,
        Server,
        Role,
        Environment,
        ServerPool
    }
}
