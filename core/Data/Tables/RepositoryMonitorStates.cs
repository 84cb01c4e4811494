/*
 * Holds the state configuration text recorded for one branch of a repository monitor.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class RepositoryMonitorStates
    {
        public int RepositoryMonitor_Id { get; set; }
        public string Branch_Name { get; set; }
        public string RepositoryState_Configuration { get; set; }
    }
}
