/*
 * Pairs a server role with an environment, carrying both their ids and names.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ServerRolesEnvironments_Merged
    {
        public int ServerRole_Id { get; set; }
        public string ServerRole_Name { get; set; }
        public int Environment_Id { get; set; }
        public string Environment_Name { get; set; }
    }
}
