/*
 * Holds a raft's id, name and configuration text, and an environment id that may be null.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Rafts
    {
        public int Raft_Id { get; set; }
        public string Raft_Name { get; set; }
        public string Raft_Configuration { get; set; }
        public int? Environment_Id { get; set; }
    }
}
