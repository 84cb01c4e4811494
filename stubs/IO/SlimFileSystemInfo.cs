// Replacement for the outside Privobex.IO library: the small file system types the project uses.
using System;

namespace Privobex.IO
{
    /// <summary>
    /// A file or directory as an agent lists it.
    /// </summary>
    [Serializable]
    public abstract class SlimFileSystemInfo
    {
        private protected SlimFileSystemInfo(string fullName, DateTime lastWriteTimeUtc)
        {
            this.FullName = fullName ?? throw new ArgumentNullException(nameof(fullName));
            this.LastWriteTimeUtc = lastWriteTimeUtc;
        }

        public string Name => PathEx.GetFileName(this.FullName);
        public string FullName { get; }
        public DateTime LastWriteTimeUtc { get; }
        public override string ToString() => this.FullName;
    }

    [Serializable]
    public sealed class SlimDirectoryInfo : SlimFileSystemInfo
    {
        public SlimDirectoryInfo(string fullName, DateTime lastWriteTimeUtc = default) : base(fullName, lastWriteTimeUtc)
        {
        }
    }

    [Serializable]
    public sealed class SlimFileInfo : SlimFileSystemInfo
    {
        public SlimFileInfo(string fullName, long size, DateTime lastWriteTimeUtc = default) : base(fullName, lastWriteTimeUtc)
        {
            this.Size = size;
        }

        public long Size { get; }
    }
}
