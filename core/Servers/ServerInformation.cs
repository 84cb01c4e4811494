namespace Privobex.BuildMaster.Servers
{
    /// <summary>What is known of a server's machine (stored as persisted object XML in Servers.ServerInformation_Configuration).</summary>
    public sealed class ServerInformation
    {
        public string OperatingSystem { get; set; }
    }
}
