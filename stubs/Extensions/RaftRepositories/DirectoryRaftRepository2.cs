// Replacement for the outside directory raft extension: a raft kept in a folder of this machine.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Extensions.RaftRepositories
{
    /// <summary>
    /// A raft kept in a folder of this machine: one subfolder a type ("Pipeline", "Script", ...),
    /// one file an item; an application's items under Applications/&lt;name&gt;. Only the current version is kept.
    /// </summary>
    [DisplayName("Directory")]
    [Description("A raft kept in a folder on the server.")]
    public sealed class DirectoryRaftRepository2 : RaftRepository2
    {
        [DisplayName("Repository path")]
        public string RepositoryPath { get; set; }

        public override RichDescription GetDescription() => new RichDescription("Directory raft at ", new Hilite(this.RepositoryPath));

        /// <summary>A project's (application's) items are kept under Applications/&lt;name&gt; of the folder.</summary>
        public override Task<RaftRepository2> GetProjectScopedRaftRepositoryAsync(string projectName)
        {
            if (string.IsNullOrEmpty(projectName) || projectName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException($"\"{projectName}\" is not a valid project name.");
            return Task.FromResult<RaftRepository2>(new DirectoryRaftRepository2 { RepositoryPath = Path.Combine(this.RepositoryPath, "Applications", projectName), RaftName = this.RaftName });
        }

        public override Task<IEnumerable<RaftItem2>> GetRaftItemsAsync(RaftItemType? type)
        {
            var types = type.HasValue ? new[] { type.Value } : Enum.GetValues(typeof(RaftItemType)).Cast<RaftItemType>().Distinct();
            var items = new List<RaftItem2>();
            foreach (var t in types)
            {
                var folder = this.GetFolder(t);
                if (Directory.Exists(folder))
                    items.AddRange(Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Select(f => new DirectoryRaftItem(t, f)));
            }
            return Task.FromResult<IEnumerable<RaftItem2>>(items);
        }
        public override async Task<IEnumerable<RaftItem2>> GetRaftItemVersionsAsync(RaftItemType type, string name)
        {
            var item = await this.GetRaftItemAsync(type, name).ConfigureAwait(false);
            return item == null ? new RaftItem2[0] : new[] { item };
        }
        public override Task<RaftItem2> GetRaftItemAsync(RaftItemType type, string name, string version = null)
        {
            var path = this.GetPath(type, name);
            return Task.FromResult<RaftItem2>(File.Exists(path) && (version == null || version == "1") ? new DirectoryRaftItem(type, path) : null);
        }
        public override Task WriteRaftItemAsync(RaftItemType type, string name, byte[] content)
        {
            Directory.CreateDirectory(this.GetFolder(type));
            File.WriteAllBytes(this.GetPath(type, name), content);
            return Task.CompletedTask;
        }
        public override Task DeleteRaftItemAsync(RaftItemType type, string name)
        {
            var path = this.GetPath(type, name);
            if (File.Exists(path))
                File.Delete(path);
            return Task.CompletedTask;
        }

        private string GetFolder(RaftItemType type) => Path.Combine(this.RepositoryPath ?? throw new InvalidOperationException("The raft's repository path is not set."), type.GetCanonicalName());
        private string GetPath(RaftItemType type, string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException($"\"{name}\" is not a valid raft item name.");
            return Path.Combine(this.GetFolder(type), name);
        }

        private sealed class DirectoryRaftItem : RaftItem2
        {
            private readonly string path;

            public DirectoryRaftItem(RaftItemType type, string path)
                : base(type, Path.GetFileName(path), File.GetLastWriteTimeUtc(path), null, "1", new FileInfo(path).Length)
            {
                this.path = path;
            }

            public override Stream OpenRead() => File.OpenRead(this.path);
        }
    }
}
