// Replacement for the outside Privobex.Extensibility library (only the members the project calls).
using System;
using System.IO;
using System.Text;

namespace Privobex.Extensibility.RaftRepositories
{
    /// <summary>
    /// One version of an item of a raft.
    /// </summary>
    public abstract class RaftItem2
    {
        protected RaftItem2(RaftItemType itemType, string itemName, DateTimeOffset lastWriteTime, string modifiedByUser = null, string itemVersion = null, long? itemSize = null)
        {
            this.ItemType = itemType;
            this.ItemName = itemName;
            this.LastWriteTime = lastWriteTime;
            this.ModifiedByUser = modifiedByUser;
            this.ItemVersion = itemVersion;
            this.ItemSize = itemSize;
        }

        public RaftItemType ItemType { get; }
        public string ItemName { get; }
        public DateTimeOffset LastWriteTime { get; }
        public string ModifiedByUser { get; }
        public string ItemVersion { get; }
        public long? ItemSize { get; }

        public abstract Stream OpenRead();

        public string ReadAllText()
        {
            using (var reader = new StreamReader(this.OpenRead(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
        public byte[] ReadAllBytes()
        {
            using (var stream = this.OpenRead())
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
