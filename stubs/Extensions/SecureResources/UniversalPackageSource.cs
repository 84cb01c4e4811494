// Replacement for the outside extensions' package sources: a universal package feed that the
// replacement feed client (Privobex.UPack.Net.UniversalFeedClient) reaches when its URL names a folder
// of this machine.
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.SecureResources;

namespace Privobex.Extensions.SecureResources
{
    [DisplayName("Universal Package Source")]
    [Description("A feed of universal packages (application backups and templates); only a feed in a folder of this machine can be reached.")]
    public sealed class UniversalPackageSource : SecureResource
    {
        [DisplayName("Feed URL")]
        [Description("The folder that holds the feed's packages: file:///path/to/folder or /path/to/folder.")]
        public string FeedUrl { get; set; }

        public override RichDescription GetDescription() => new RichDescription(this.FeedUrl);
    }
}
