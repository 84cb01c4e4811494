using System;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// Names an item of a raft: its raft, its application (<see cref="ApplicationId.Global"/> for a
    /// global item), its type and its name. <see cref="ToString"/> writes the form
    /// <see cref="Parse(string)"/> reads ("raftId:applicationId:typeCode:name"); a name as users write
    /// it is "name", "raft::name" (an item of another raft) or "global::name" (a global item seen
    /// from an application).
    /// </summary>
    public sealed class RaftItemId : IEquatable<RaftItemId>
    {
        public const string DefaultRaftName = RaftRepository2.DefaultName;
        public const string GlobalPrefix = "global";

        public RaftItemId(RaftId raftId, ApplicationId applicationId, RaftItemType itemType, string itemName)
        {
            this.RaftId = raftId.Valid ? raftId : RaftId.DefaultRaftId;
            this.ApplicationId = applicationId;
            this.ItemType = itemType;
            this.ItemName = itemName;
        }

        public RaftId RaftId { get; }
        public string RaftName => this.RaftId.Name;
        public ApplicationId ApplicationId { get; }
        public RaftItemType ItemType { get; }
        public string ItemName { get; }

        /// <summary>
        /// The item that <paramref name="name"/> names from <paramref name="applicationId"/>'s point of
        /// view; null when the name is empty, names no item ("raft::" with nothing after) or names a
        /// raft that doesn't exist.
        /// </summary>
        public static RaftItemId TryParse(RaftItemType itemType, ApplicationId applicationId, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            int index = name.IndexOf("::", StringComparison.Ordinal);
            if (index < 0)
                return new RaftItemId(RaftId.DefaultRaftId, applicationId, itemType, name);

            var prefix = name.Substring(0, index);
            name = name.Substring(index + 2);
            if (string.IsNullOrWhiteSpace(name))
                return null;

            if (string.Equals(prefix, GlobalPrefix, StringComparison.OrdinalIgnoreCase))
                return new RaftItemId(RaftId.DefaultRaftId, ApplicationId.Global, itemType, name);

            var raftId = RaftId.FromName(prefix);
            return raftId == null ? null : new RaftItemId(raftId.Value, applicationId, itemType, name);
        }
        public static RaftItemId Parse(RaftItemType itemType, ApplicationId applicationId, string name)
        {
            return TryParse(itemType, applicationId, name) ?? throw new FormatException($"\"{name}\" does not name a {itemType} raft item.");
        }

        /// <summary>Reads the form <see cref="ToString"/> writes; null when <paramref name="value"/> is not in it.</summary>
        public static RaftItemId TryParse(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            var parts = value.Split(new[] { ':' }, 4);
            if (parts.Length != 4 || !int.TryParse(parts[0], out int raftId) || !int.TryParse(parts[1], out int appId)
                || !int.TryParse(parts[2], out int typeCode) || !Enum.IsDefined(typeof(RaftItemType), typeCode) || parts[3].Length == 0)
                return null;

            return new RaftItemId(new RaftId(raftId), new ApplicationId(appId), (RaftItemType)typeCode, parts[3]);
        }
        public static RaftItemId Parse(string value) => TryParse(value) ?? throw new FormatException($"\"{value}\" is not a raft item id.");

        public static RaftItemId FromRaftItem(RaftItem2 item, RaftId raftId, ApplicationId applicationId) => new RaftItemId(raftId, applicationId, item.ItemType, item.ItemName);

        /// <summary>
        /// The name as users write it seen from <paramref name="context"/>: the bare name for an item of
        /// the default raft in the same scope, "global::name" for a global item seen from an
        /// application, "raft::name" for an item of another raft.
        /// </summary>
        public string ToAppRelativeId(ApplicationId? context = null)
        {
            if (!this.RaftId.IsDefault)
                return this.RaftName + "::" + this.ItemName;
            if (this.ApplicationId.IsGlobal && context.HasValue && !context.Value.IsGlobal)
                return GlobalPrefix + "::" + this.ItemName;
            return this.ItemName;
        }

        public bool Equals(RaftItemId other) => other is object
            && this.RaftId.Id == other.RaftId.Id
            && this.ApplicationId.Id == other.ApplicationId.Id
            && this.ItemType == other.ItemType
            && string.Equals(this.ItemName, other.ItemName, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as RaftItemId);
        public static bool operator ==(RaftItemId a, RaftItemId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(RaftItemId a, RaftItemId b) => !(a == b);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.ItemName ?? "") ^ (int)this.ItemType ^ this.ApplicationId.Id;
        public override string ToString() => $"{this.RaftId.Id}:{this.ApplicationId.Id}:{(int)this.ItemType}:{this.ItemName}";
    }
}
