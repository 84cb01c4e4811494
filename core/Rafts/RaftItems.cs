using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// Reads, writes and deletes single raft items by id; each write or delete is kept at once.
    /// </summary>
    public static class RaftItems
    {
        /// <summary>A pipeline written or deleted here is read again from its raft the next time it is asked for.</summary>
        private static void Changed(RaftItemId itemId)
        {
            if (itemId.ItemType == RaftItemType.Pipeline)
                Pipelines.PipelineCache.InvalidateAll();
        }

        public static RaftItemLoadResults GetItem(RaftItemId itemId, string version = null) => GetItemAsync(itemId, version).GetAwaiter().GetResult();
        public static async Task<RaftItemLoadResults> GetItemAsync(RaftItemId itemId, string version = null)
        {
            using (var source = new RaftItemSource())
                return await source.GetItemAsync(itemId, version).ConfigureAwait(false);
        }

        public static List<RaftItemLoadResults> GetItems(ApplicationId applicationId, RaftItemType itemType)
        {
            using (var source = new RaftItemSource())
                return source.GetItems(applicationId, itemType);
        }
        public static List<RaftItemLoadResults> GetAllItemsForContext(ApplicationId? applicationId, RaftItemType itemType)
        {
            using (var source = new RaftItemSource())
                return source.GetAllItemsForContext(applicationId, itemType);
        }

        public static void WriteItem(RaftItemId itemId, string content) => WriteItemAsync(itemId, content).GetAwaiter().GetResult();
        /// <summary>Writes the item of that type and name of the application (global when <paramref name="applicationId"/> is null or 0) in the default raft.</summary>
        public static Task WriteItemAsync(RaftItemType itemType, int? applicationId, string itemName, string content) => WriteItemAsync(new RaftItemId(RaftId.DefaultRaftId, applicationId, itemType, itemName), content);
        public static Task WriteItemAsync(RaftItemId itemId, string content) => WriteItemAsync(itemId, Encoding.UTF8.GetBytes(content ?? string.Empty));
        public static async Task WriteItemAsync(RaftItemId itemId, byte[] content)
        {
            using (var raft = Factory.CreateRaftForItem(itemId))
            {
                await raft.WriteRaftItemAsync(itemId.ItemType, itemId.ItemName, content).ConfigureAwait(false);
                await raft.CommitAsync(Privobex.Security.UserContext.Current.UserInfo).ConfigureAwait(false);
            }
            Changed(itemId);
        }

        public static void DeleteItem(RaftItemId itemId) => DeleteItemAsync(itemId).GetAwaiter().GetResult();
        public static async Task DeleteItemAsync(RaftItemId itemId)
        {
            using (var raft = Factory.CreateRaftForItem(itemId))
            {
                await raft.DeleteRaftItemAsync(itemId.ItemType, itemId.ItemName).ConfigureAwait(false);
                await raft.CommitAsync(Privobex.Security.UserContext.Current.UserInfo).ConfigureAwait(false);
            }
            Changed(itemId);
        }
    }
}
