namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// A Privobex agent that BuildMaster connects to over TCP (push).
    /// </summary>
    public sealed class TcpAgent : BuildMasterAgent
    {
        public string HostName { get; set; }
        public int Port { get; set; }
        public bool SslRequired { get; set; }
        public byte[] EncryptionKey { get; set; }
    }
}
