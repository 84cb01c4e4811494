namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    /// <summary>
    /// A server reached over SSH.
    /// </summary>
    public sealed class SshAgent : BuildMasterAgent
    {
        public string AgentHostName { get; set; }
        public int Port { get; set; }
        public string CredentialName { get; set; }
        public string AgentTempPath { get; set; }
    }
}
