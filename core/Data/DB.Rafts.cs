using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        partial class Context
        {
            /// <summary>The item of the database raft with this type and name (any case), of the application or global.</summary>
            public Task<RaftItems> Rafts_GetRaftItemAsync(int? applicationId, int raftItemTypeCode, string raftItemName) => this.QueryFirstAsync<RaftItems>(
                "SELECT * FROM RaftItems WHERE Application_Id IS NOT DISTINCT FROM @applicationId AND RaftItemType_Code = @raftItemTypeCode AND lower(RaftItem_Name) = lower(@raftItemName)",
                new { applicationId, raftItemTypeCode, raftItemName });
        }
    }
}
