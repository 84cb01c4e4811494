// Replacement for the outside Privobex extensions library: the address of an Otter server (no such
// server is reached from here).
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.SecureResources;

namespace Privobex.Extensions.SecureResources
{
    [DisplayName("Otter")]
    [Description("An Otter server.")]
    public sealed class OtterSecureResource : SecureResource
    {
        [DisplayName("Server URL")]
        public string ServerUrl { get; set; }

        public override RichDescription GetDescription() => new RichDescription(this.ServerUrl);
    }
}
