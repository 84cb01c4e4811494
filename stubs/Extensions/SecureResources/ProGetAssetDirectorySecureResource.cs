// Replacement for the outside Privobex extensions library: the address of an asset directory on a
// ProGet server (no such server is reached from here).
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.SecureResources;

namespace Privobex.Extensions.SecureResources
{
    [DisplayName("ProGet Asset Directory")]
    [Description("An asset directory on a ProGet server.")]
    public sealed class ProGetAssetDirectorySecureResource : SecureResource
    {
        [DisplayName("ProGet server URL")]
        public string ServerUrl { get; set; }
        [DisplayName("Asset directory")]
        public string AssetDirectoryName { get; set; }

        public override RichDescription GetDescription() => new RichDescription(this.AssetDirectoryName, " on ", this.ServerUrl);
    }
}
