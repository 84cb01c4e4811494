using System;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>A release template item read from its raft: the template, or null with <see cref="Error"/> saying why.</summary>
    public sealed class ReleaseTemplateLoadResults
    {
        public ReleaseTemplateLoadResults(RaftItemId releaseTemplateId, ReleaseTemplate releaseTemplate, string error, RaftItem2 item = null)
        {
            this.Item = item;
            this.ReleaseTemplateId = releaseTemplateId;
            this.ReleaseTemplate = releaseTemplate;
            this.Error = releaseTemplate == null ? error : null;
        }

        public RaftItemId ReleaseTemplateId { get; }
        public ReleaseTemplate ReleaseTemplate { get; }
        public string Error { get; }
        /// <summary>The item exists (its template may still be invalid).</summary>
        public bool Exists => this.Item != null;
        public RaftItem2 Item { get; }
        public string ModifiedByUser => this.Item?.ModifiedByUser;
        public DateTimeOffset LastWriteTime => this.Item?.LastWriteTime ?? default;
        public bool Valid => this.ReleaseTemplate != null;
        public string Name => this.ReleaseTemplate?.Name ?? this.ReleaseTemplateId?.ItemName;
    }
}
