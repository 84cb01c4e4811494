namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    /// <summary>
    /// A Privobex agent that connects to BuildMaster over TCP (pull).
    /// </summary>
    public sealed class PullTcpAgent : BuildMasterAgent
    {
        public byte[] UniqueId { get; set; }
        public string[] AllowedIPAddresses { get; set; }
    }
}
