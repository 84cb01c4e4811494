/*
 * Holds one raft item as settable properties with no behavior: its raft, an optional application,
 * a type code, a name, content bytes, and who last modified it at which version.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class RaftItems
    {
        public int RaftItem_Id { get; set; }
        public int Raft_Id { get; set; }
        public int? Application_Id { get; set; }
        public int RaftItemType_Code { get; set; }
        public string RaftItem_Name { get; set; }
        public byte[] Content_Bytes { get; set; }
        public DateTime Modified_Date { get; set; }
        public string ModifiedBy_User_Name { get; set; }
        public int RaftItemVersion_Number { get; set; }
    }
}
