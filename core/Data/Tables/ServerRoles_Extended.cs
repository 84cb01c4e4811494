/*
 * Holds a server role's id and name with counts of servers and environments.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ServerRoles_Extended
    {
        public int ServerRole_Id { get; set; }
        public string ServerRole_Name { get; set; }
        public int Server_Count { get; set; }
        public int Servers_Count { get; set; }
        public int Environments_Count { get; set; }
    }
}
