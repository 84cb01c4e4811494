// Replacement for the outside Privobex.Extensibility library (only the members the project calls).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Extensibility.RaftRepositories
{
    /// <summary>
    /// A raft: a named store of items (scripts, pipelines, templates, ...), each kept by type and name.
    /// Writes may be held until <see cref="CommitAsync"/>.
    /// </summary>
    public abstract class RaftRepository2 : IDisposable
    {
        public const string DefaultName = "Default";

        [Browsable(false)]
        public string RaftName { get; set; }

        public virtual bool IsReadOnly => false;

        public IEnumerable<RaftItem2> GetRaftItems() => this.GetRaftItemsAsync(null).GetAwaiter().GetResult();
        public IEnumerable<RaftItem2> GetRaftItems(RaftItemType type) => this.GetRaftItemsAsync(type).GetAwaiter().GetResult();

        /// <summary>The current version of each item, of one type or (null) of every type.</summary>
        public abstract Task<IEnumerable<RaftItem2>> GetRaftItemsAsync(RaftItemType? type);
        /// <summary>The versions of the item, newest first; empty when the item is missing.</summary>
        public abstract Task<IEnumerable<RaftItem2>> GetRaftItemVersionsAsync(RaftItemType type, string name);
        /// <summary>The item (a version of it, or the current one when <paramref name="version"/> is null); null when missing.</summary>
        public abstract Task<RaftItem2> GetRaftItemAsync(RaftItemType type, string name, string version = null);
        public abstract Task WriteRaftItemAsync(RaftItemType type, string name, byte[] content);
        public abstract Task DeleteRaftItemAsync(RaftItemType type, string name);

        public Task WriteRaftItemAsync(RaftItemType type, string name, string content) => this.WriteRaftItemAsync(type, name, Encoding.UTF8.GetBytes(content ?? string.Empty));

        /// <summary>Keeps the writes made since the last commit; rafts that write at once have nothing to do.</summary>
        public virtual Task CommitAsync(IUserDirectoryUser user) => Task.CompletedTask;

        /// <summary>The part of this raft that holds the items of one project (application).</summary>
        public virtual Task<RaftRepository2> GetProjectScopedRaftRepositoryAsync(string projectName) => throw new NotSupportedException($"The {this.GetType().Name} raft has no project-scoped items.");

        public virtual RichDescription GetDescription() => new RichDescription(this.GetType().Name.Replace("RaftRepository2", "") + " raft");

        /// <summary>Writes every current item into a zip archive, one entry "Type/Name" an item.</summary>
        public async Task SaveToZipAsync(Stream output)
        {
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                foreach (var item in (await this.GetRaftItemsAsync(null).ConfigureAwait(false)).ToList())
                {
                    var entry = zip.CreateEntry(item.ItemType.GetCanonicalName() + "/" + item.ItemName);
                    entry.LastWriteTime = item.LastWriteTime;
                    using (var source = item.OpenRead())
                    using (var target = entry.Open())
                        await source.CopyToAsync(target).ConfigureAwait(false);
                }
            }
        }

        public virtual void Dispose()
        {
        }
    }
}
