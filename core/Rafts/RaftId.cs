/*
 * A value-type handle on a raft that compares, hashes and converts by its number alone and looks
 * up its name on demand. All instances share one id-to-name table. The table is read from the
 * database on first use and kept until InvalidateCache drops it; the lock means threads arriving
 * together load it once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// A raft, by its Raft_Id. The names of the rafts are read once and kept until
    /// <see cref="InvalidateCache"/>.
    /// </summary>
    public readonly struct RaftId : IEquatable<RaftId>
    {
        private static readonly object syncLock = new object();
        /// <summary>
        /// This is null until first needed and again after InvalidateCache. A filled table is
        /// replaced, never changed, so it can be read without the lock.
        /// </summary>
        private static Dictionary<int, string> names;

        /// <summary>
        /// This is the name given at construction; null means the shared table is consulted.
        /// </summary>
        private readonly string name;

        public RaftId(int id)
            : this(id, null)
        {
        }
        public RaftId(int id, string name)
        {
            this.Id = id;
            this.name = name;
        }

        /// <summary>The raft named "Default" (id 1 when there is none).</summary>
        public static RaftId DefaultRaftId
        {
            get
            {
                var match = GetNames().FirstOrDefault(n => string.Equals(n.Value, RaftRepository2.DefaultName, StringComparison.OrdinalIgnoreCase));
                // With no match, FirstOrDefault returns a pair whose Value is null, which selects
                // the fallback.
                return match.Value != null ? new RaftId(match.Key, match.Value) : new RaftId(1, RaftRepository2.DefaultName);
            }
        }

        public int Id { get; }
        /// <summary>False for the empty id (no raft given).</summary>
        public bool Valid => this.Id > 0;
        /// <summary>
        /// A name given at construction wins over the table. An id absent from the table gives
        /// null.
        /// </summary>
        public string Name => this.name ?? (GetNames().TryGetValue(this.Id, out var n) ? n : null);
        public bool IsDefault => string.Equals(this.Name, RaftRepository2.DefaultName, StringComparison.OrdinalIgnoreCase);

        /// <summary>The raft with this name (any case); null when there is none.</summary>
        public static RaftId? FromName(string raftName)
        {
            var match = GetNames().FirstOrDefault(n => string.Equals(n.Value, raftName, StringComparison.OrdinalIgnoreCase));
            return match.Value != null ? new RaftId(match.Key, match.Value) : (RaftId?)null;
        }

        public static void InvalidateCache()
        {
            lock (syncLock)
                names = null;
        }

        private static Dictionary<int, string> GetNames()
        {
            // Copying the field to a local keeps the check and the return on the same table even
            // if InvalidateCache clears the field in between.
            var current = names;
            if (current != null)
                return current;
            lock (syncLock)
                return names ?? (names = DB.Rafts_GetRafts().ToDictionary(r => r.Raft_Id, r => r.Raft_Name));
        }

        public static implicit operator int(RaftId id) => id.Id;

        /// <summary>
        /// Equality ignores the name, so RaftId(2, "A") equals RaftId(2). The hash and ToString
        /// likewise use only the id.
        /// </summary>
        public bool Equals(RaftId other) => this.Id == other.Id;
        public override bool Equals(object obj) => obj is RaftId other && this.Equals(other);
        public override int GetHashCode() => this.Id;
        public override string ToString() => this.Id.ToString();
        public static bool operator ==(RaftId a, RaftId b) => a.Id == b.Id;
        public static bool operator !=(RaftId a, RaftId b) => a.Id != b.Id;
    }
}
