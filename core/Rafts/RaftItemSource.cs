using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// Reads raft items. The items are kept in the database raft (the RaftItems table); other
    /// rafts hold none here.
    /// </summary>
    public sealed class RaftItemSource : IDisposable
    {
        public RaftItemSource(bool canWriteAll = false)
        {
            this.CanWriteAll = canWriteAll;
        }

        public bool CanWriteAll { get; }

        /// <summary>
        /// Looks up the item; <paramref name="version"/> null means the current one (the only one kept).
        /// </summary>
        public async Task<RaftItemLoadResult> GetItemAsync(RaftItemType itemType, int? applicationId, string name, string version)
        {
            var id = RaftItemId.TryParse(itemType, applicationId, name);
            if (id == null || !string.Equals(id.RaftName, RaftItemId.DefaultRaftName, StringComparison.OrdinalIgnoreCase))
                return new RaftItemLoadResult(name, null);

            using (var db = new DB.Context())
            {
                var row = await db.Rafts_GetRaftItemAsync(applicationId, (int)itemType, id.ItemName).ConfigureAwait(false);
                return new RaftItemLoadResult(row?.RaftItem_Name ?? name, row == null ? null : new RaftItem(id, row.Content_Bytes, row.Modified_Date));
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class RaftItemLoadResult
    {
        public RaftItemLoadResult(string name, RaftItem item)
        {
            this.Name = name;
            this.Item = item;
        }

        public string Name { get; }
        public RaftItem Item { get; }
        public bool Exists => this.Item != null;
    }

    public sealed class RaftItem
    {
        private readonly byte[] content;

        public RaftItem(RaftItemId id, byte[] content, DateTime modifiedDate)
        {
            this.Id = id;
            this.content = content ?? new byte[0];
            this.ModifiedDate = modifiedDate;
        }

        public RaftItemId Id { get; }
        public DateTime ModifiedDate { get; }

        public Stream OpenRead() => new MemoryStream(this.content, false);
    }
}
