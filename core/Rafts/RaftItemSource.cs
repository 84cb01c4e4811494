using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// Reads raft items by id or by the name users write (see <see cref="RaftItemId.TryParse(RaftItemType, ApplicationId, string)"/>).
    /// A bare name seen from an application names the application's item or, when it has none, the
    /// global item of that name.
    /// </summary>
    public sealed class RaftItemSource : IDisposable
    {
        public RaftItemSource(bool canWriteAll = false)
        {
            this.CanWriteAll = canWriteAll;
        }

        public bool CanWriteAll { get; }

        /// <summary>
        /// Looks up the item; <paramref name="version"/> null means the current one.
        /// </summary>
        public async Task<RaftItemLoadResults> GetItemAsync(RaftItemType itemType, ApplicationId? applicationId, string name, string version)
        {
            var appId = applicationId ?? ApplicationId.Global;
            var id = RaftItemId.TryParse(itemType, appId, name);
            if (id == null)
                return new RaftItemLoadResults(null, null, $"\"{name}\" does not name a {itemType}.") { Name = name };

            var result = await this.GetItemAsync(id, version).ConfigureAwait(false);
            if (!result.Exists && !id.ApplicationId.IsGlobal && id.RaftId.IsDefault && name.IndexOf("::", StringComparison.Ordinal) < 0)
            {
                var globalResult = await this.GetItemAsync(new RaftItemId(id.RaftId, ApplicationId.Global, itemType, id.ItemName), version).ConfigureAwait(false);
                if (globalResult.Exists)
                    return globalResult;
            }
            return result;
        }
        public async Task<RaftItemLoadResults> GetItemAsync(RaftItemId itemId, string version = null)
        {
            try
            {
                using (var raft = Factory.CreateRaftForItem(itemId))
                {
                    var item = await raft.GetRaftItemAsync(itemId.ItemType, itemId.ItemName, version).ConfigureAwait(false);
                    return new RaftItemLoadResults(itemId, item, item == null ? $"{itemId.ItemType} {itemId.ToAppRelativeId()} was not found." : null);
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                return new RaftItemLoadResults(itemId, null, ex.Message);
            }
        }
        public RaftItemLoadResults GetItem(RaftItemId itemId, string version = null) => this.GetItemAsync(itemId, version).GetAwaiter().GetResult();

        /// <summary>The items of one type of the application (or the global items when it is global), in its raft.</summary>
        public async Task<List<RaftItemLoadResults>> GetItemsAsync(ApplicationId applicationId, RaftItemType itemType)
        {
            if (applicationId.IsGlobal)
                return await GetGlobalItemsAsync(RaftId.DefaultRaftId, itemType).ConfigureAwait(false);

            using (var raft = Factory.CreateApplicationRaft(applicationId))
            {
                var raftId = raft is Extensibility.RaftRepositories.DatabaseRaftRepository2 db ? new RaftId(db.RaftId) : (RaftId.FromName(raft.RaftName) ?? RaftId.DefaultRaftId);
                return (await raft.GetRaftItemsAsync(itemType).ConfigureAwait(false))
                    .Select(i => new RaftItemLoadResults(RaftItemId.FromRaftItem(i, raftId, applicationId), i))
                    .ToList();
            }
        }
        public List<RaftItemLoadResults> GetItems(ApplicationId applicationId, RaftItemType itemType) => this.GetItemsAsync(applicationId, itemType).GetAwaiter().GetResult();

        /// <summary>
        /// The items one type that an application (or, when global, the system) can use: the
        /// application's own, then the global items of every raft.
        /// </summary>
        public async Task<List<RaftItemLoadResults>> GetAllItemsForContextAsync(ApplicationId? applicationId, RaftItemType itemType)
        {
            var items = new List<RaftItemLoadResults>();
            if (applicationId.HasValue && !applicationId.Value.IsGlobal)
                items.AddRange(await this.GetItemsAsync(applicationId.Value, itemType).ConfigureAwait(false));

            foreach (var raft in DB.Rafts_GetRafts())
                items.AddRange(await GetGlobalItemsAsync(new RaftId(raft.Raft_Id, raft.Raft_Name), itemType).ConfigureAwait(false));

            return items;
        }
        public List<RaftItemLoadResults> GetAllItemsForContext(ApplicationId? applicationId, RaftItemType itemType) => this.GetAllItemsForContextAsync(applicationId, itemType).GetAwaiter().GetResult();

        private static async Task<List<RaftItemLoadResults>> GetGlobalItemsAsync(RaftId raftId, RaftItemType itemType)
        {
            using (var raft = Factory.CreateRaft(raftId))
            {
                if (raft == null)
                    return new List<RaftItemLoadResults>();
                return (await raft.GetRaftItemsAsync(itemType).ConfigureAwait(false))
                    .Select(i => new RaftItemLoadResults(RaftItemId.FromRaftItem(i, raftId, ApplicationId.Global), i))
                    .ToList();
            }
        }

        public void Dispose()
        {
        }
    }
}
