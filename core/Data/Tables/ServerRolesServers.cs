/*
 * Pairs a server role id with a server id.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ServerRolesServers
    {
        public int ServerRole_Id { get; set; }
        public int Server_Id { get; set; }
    }
}
