/*
 * Wraps one database row as a raft item whose content is read from memory.
 */
using System;
using System.IO;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Extensibility.RaftRepositories
{
    /// <summary>A version of an item of the database raft.</summary>
    public sealed class DatabaseRaftItem2 : RaftItem2
    {
        private readonly byte[] content;

        /// <summary>
        /// Modified_Date is taken as UTC, the version number becomes its string form, and missing
        /// content counts as size 0.
        /// </summary>
        public DatabaseRaftItem2(RaftItems row)
            : base((RaftItemType)row.RaftItemType_Code, row.RaftItem_Name, new DateTimeOffset(DateTime.SpecifyKind(row.Modified_Date, DateTimeKind.Utc)), row.ModifiedBy_User_Name, row.RaftItemVersion_Number.ToString(), row.Content_Bytes?.LongLength ?? 0)
        {
            this.RaftItemId = row.RaftItem_Id;
            this.content = row.Content_Bytes ?? new byte[0];
        }

        public int? RaftItemId { get; }

        /// <summary>
        /// Each call returns a new read-only stream over the same array.
        /// </summary>
        public override Stream OpenRead() => new MemoryStream(this.content, false);
    }
}
