// Replacement for the outside Privobex extensions library: the address of another BuildMaster server
// (no such server is reached from here).
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.SecureResources;

namespace Privobex.Extensions.SecureResources
{
    [DisplayName("BuildMaster")]
    [Description("Another BuildMaster server.")]
    public sealed class BuildMasterSecureResource : SecureResource
    {
        [DisplayName("Server URL")]
        public string ServerUrl { get; set; }

        public override RichDescription GetDescription() => new RichDescription(this.ServerUrl);
    }
}
