using System;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// An item looked up by id: the item (null when it is missing or could not be read, and
    /// <see cref="Error"/> then says why). A value: the default one is no item (nothing was loaded).
    /// </summary>
    public struct RaftItemLoadResults
    {
        public RaftItemLoadResults(RaftItemId raftItemId, RaftItem2 item, string error = null)
        {
            this.RaftItemId = raftItemId;
            this.Item = item;
            this.Error = item == null ? error : null;
            this.Name = raftItemId?.ItemName;
        }

        public RaftItemId RaftItemId { get; }
        public RaftItem2 Item { get; }
        public string Error { get; }
        public string Name { get; internal set; }
        public string ItemName => this.RaftItemId?.ItemName ?? this.Name;
        public bool Exists => this.Item != null;
        /// <summary>The item's raft keeps its earlier versions (the database raft).</summary>
        public bool SupportsVersioning => this.Item is Extensibility.RaftRepositories.DatabaseRaftItem2;

        /// <summary>The item's application id; null for a global item.</summary>
        public int? ApplicationId => this.RaftItemId == null || this.RaftItemId.ApplicationId.IsGlobal ? (int?)null : this.RaftItemId.ApplicationId.Id;
        public string ModifiedByUser => this.Item?.ModifiedByUser;
        public DateTimeOffset LastWriteTime => this.Item?.LastWriteTime ?? default;

        /// <summary>The item's name as written from <paramref name="context"/> (see <see cref="RaftItemId.ToAppRelativeId"/>).</summary>
        public string GetScopedName(ApplicationId context) => this.RaftItemId?.ToAppRelativeId(context) ?? this.Name;
    }
}
