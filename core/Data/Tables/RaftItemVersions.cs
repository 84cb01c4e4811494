/*
 * Holds one numbered version of a raft item as raw bytes, with when and by whom it was modified.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class RaftItemVersions
    {
        public int RaftItem_Id { get; set; }
        public int RaftItemVersion_Number { get; set; }
        public byte[] Content_Bytes { get; set; }
        public DateTime Modified_Date { get; set; }
        public string ModifiedBy_User_Name { get; set; }
    }
}
