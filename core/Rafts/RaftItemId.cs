using System;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// Names an item of a raft: its type, its application (null for a global item) and its name,
    /// written "raft::name" when it names a raft other than the default one.
    /// </summary>
    public sealed class RaftItemId : IEquatable<RaftItemId>
    {
        public const string DefaultRaftName = "Default";

        public RaftItemId(string raftName, int? applicationId, RaftItemType itemType, string itemName)
        {
            this.RaftName = string.IsNullOrEmpty(raftName) ? DefaultRaftName : raftName;
            this.ApplicationId = applicationId;
            this.ItemType = itemType;
            this.ItemName = itemName;
        }

        public string RaftName { get; }
        public int? ApplicationId { get; }
        public RaftItemType ItemType { get; }
        public string ItemName { get; }

        /// <summary>
        /// Returns null when <paramref name="name"/> is empty or names no item ("raft::" with nothing after).
        /// </summary>
        public static RaftItemId TryParse(RaftItemType itemType, int? applicationId, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            string raftName = null;
            int index = name.IndexOf("::", StringComparison.Ordinal);
            if (index >= 0)
            {
                raftName = name.Substring(0, index);
                name = name.Substring(index + 2);
                if (string.IsNullOrWhiteSpace(name))
                    return null;
            }

            return new RaftItemId(raftName, applicationId, itemType, name);
        }

        public bool Equals(RaftItemId other) => other != null
            && string.Equals(this.RaftName, other.RaftName, StringComparison.OrdinalIgnoreCase)
            && this.ApplicationId == other.ApplicationId
            && this.ItemType == other.ItemType
            && string.Equals(this.ItemName, other.ItemName, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as RaftItemId);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.ItemName ?? "") ^ (int)this.ItemType;
        public override string ToString() => string.Equals(this.RaftName, DefaultRaftName, StringComparison.OrdinalIgnoreCase) ? this.ItemName : this.RaftName + "::" + this.ItemName;
    }
}
