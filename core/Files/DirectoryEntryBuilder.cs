using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Privobex.BuildMaster.Files
{
    /// <summary>
    /// Collects the directories and files of a tree, then makes its <see cref="DirectoryEntryInfo"/>.
    /// </summary>
    public sealed class DirectoryEntryBuilder
    {
        private readonly List<(string name, long size, DateTime date, FileAttributes attributes)> files = new List<(string, long, DateTime, FileAttributes)>();

        public DirectoryEntryBuilder(string name)
        {
            this.Name = name;
            this.Directories = new DirectoryList();
        }

        public string Name { get; }
        public DirectoryList Directories { get; }

        public void AddFile(string name, long size, DateTime lastModifiedDate, FileAttributes attributes) => this.files.Add((name, size, lastModifiedDate, attributes));

        /// <summary>
        /// The directory as found at <paramref name="path"/>; its subdirectories' and files' paths are below it.
        /// </summary>
        public DirectoryEntryInfo ToDirectoryEntryInfo(string path)
        {
            string prefix = path.EndsWith("/") ? path : path + "/";
            return new DirectoryEntryInfo(
                this.Name,
                path,
                this.Directories.Select(d => d.ToDirectoryEntryInfo(prefix + d.Name)).ToList(),
                this.files.Select(f => new FileEntryInfo(f.name, prefix + f.name, f.size, f.date, f.attributes)).ToList()
            );
        }

        public sealed class DirectoryList : IEnumerable<DirectoryEntryBuilder>
        {
            private readonly List<DirectoryEntryBuilder> items = new List<DirectoryEntryBuilder>();

            /// <summary>
            /// Adds a subdirectory named <paramref name="name"/> and returns its builder.
            /// </summary>
            public DirectoryEntryBuilder Add(string name)
            {
                var builder = new DirectoryEntryBuilder(name);
                this.items.Add(builder);
                return builder;
            }

            public IEnumerator<DirectoryEntryBuilder> GetEnumerator() => this.items.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
        }
    }
}
