using System;
using System.Collections.Generic;
using System.IO;

namespace Privobex.BuildMaster.Files
{
    /// <summary>
    /// A directory of a file tree (such as an artifact's zip file) with its subdirectories and files;
    /// <see cref="Path"/> is the directory's path from the tree's root ("/" for the root).
    /// </summary>
    public sealed class DirectoryEntryInfo
    {
        public DirectoryEntryInfo(string name, string path, IList<DirectoryEntryInfo> subDirectories, IList<FileEntryInfo> files)
        {
            this.Name = name;
            this.Path = path;
            this.SubDirectories = subDirectories;
            this.Files = files;
        }

        public string Name { get; }
        public string Path { get; }
        public IList<DirectoryEntryInfo> SubDirectories { get; }
        public IList<FileEntryInfo> Files { get; }
    }

    /// <summary>
    /// A file of a file tree.
    /// </summary>
    public sealed class FileEntryInfo
    {
        public FileEntryInfo(string name, string path, long size, DateTime lastModifiedDate, FileAttributes attributes)
        {
            this.Name = name;
            this.Path = path;
            this.Size = size;
            this.LastModifiedDate = lastModifiedDate;
            this.Attributes = attributes;
        }

        public string Name { get; }
        public string Path { get; }
        public long Size { get; }
        public DateTime LastModifiedDate { get; }
        public FileAttributes Attributes { get; }
    }
}
