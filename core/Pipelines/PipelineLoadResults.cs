using System;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// A pipeline item read from its raft: the pipeline, or null with <see cref="Error"/> saying why.
    /// </summary>
    public sealed class PipelineLoadResults
    {
        /// <summary>No pipeline (none chosen yet).</summary>
        public PipelineLoadResults()
            : this(null, null, null)
        {
        }
        public PipelineLoadResults(RaftItemId pipelineId, Pipeline pipeline, string error, RaftItem2 item = null)
        {
            this.PipelineId = pipelineId;
            this.Pipeline = pipeline;
            this.Error = pipeline == null ? error : null;
            this.Item = item;
        }

        public RaftItemId PipelineId { get; }
        public Pipeline Pipeline { get; }
        public string Error { get; }
        public RaftItem2 Item { get; }
        /// <summary>The item exists (its pipeline may still be invalid).</summary>
        public bool Exists => this.Item != null;
        /// <summary>The item holds a valid pipeline.</summary>
        public bool Valid => this.Pipeline != null;
        public string Name => this.Pipeline?.Name ?? this.PipelineId?.ItemName;
        public string ModifiedByUser => this.Item?.ModifiedByUser;
        public DateTimeOffset LastWriteTime => this.Item?.LastWriteTime ?? default;

        public string ToAppRelativeId(ApplicationId? context = null) => this.PipelineId?.ToAppRelativeId(context);
    }
}
