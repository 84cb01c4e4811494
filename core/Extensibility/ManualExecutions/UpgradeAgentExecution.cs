namespace Privobex.BuildMaster.Extensibility.ManualExecutions
{
    /// <summary>A manual execution that upgrades the agents of servers from an installer source (stored as persisted object XML).</summary>
    public sealed class UpgradeAgentExecution : GeneralExecutions.GeneralExecution
    {
        public int[] ServerIds { get; set; }
        public string SourceUrl { get; set; }
    }
}
