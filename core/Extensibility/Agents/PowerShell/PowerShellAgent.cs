namespace Privobex.BuildMaster.Extensibility.Agents.PowerShell
{
    /// <summary>
    /// A server reached through PowerShell remoting (WS-Management).
    /// </summary>
    public sealed class PowerShellAgent : BuildMasterAgent
    {
        public string ServerName { get; set; }
        public string WSManUrl { get; set; }
        public string TempPath { get; set; }
        public string CredentialName { get; set; }
    }
}
