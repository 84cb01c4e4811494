/*
 * Pairs a server id with an environment id.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ServersEnvironments
    {
        public int Server_Id { get; set; }
        public int Environment_Id { get; set; }
    }
}
