// Stand-in for the update gallery: reads the update feed the Extensions.UpdateFeedUrl setting names
// (see PrivobexDenClient). With no feed set (the default), no update information is available.
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Den;

namespace Privobex.BuildMaster.Web.ExtensionDownloader
{
    public static class Gallery
    {
        /// <summary>
        /// The latest versions the update feed names. A feed that can't be read gives an UpdateInfo
        /// whose BuildMasterVersion throws the reason.
        /// </summary>
        public static async Task<UpdateInfo> GetAvailableUpdatesAsync(bool includeBuildMaster, bool includeExtensions = false, string feedUrl = null)
        {
            var client = new PrivobexDenClient(feedUrl ?? BuildMasterConfig.Extensions.UpdateFeedUrl);
            try
            {
                var feed = await client.GetFeedAsync().ConfigureAwait(false);
                if (feed == null)
                    return new UpdateInfo(null, new InvalidOperationException("No update feed is configured (Extensions.UpdateFeedUrl)."));
                if (includeBuildMaster && feed.BuildMasterVersion == null)
                    return new UpdateInfo(null, new InvalidOperationException("The update feed names no BuildMaster version."));

                return new UpdateInfo(feed.BuildMasterVersion, null);
            }
            catch (Exception ex)
            {
                return new UpdateInfo(null, ex);
            }
        }

        public sealed class UpdateInfo
        {
            private readonly Version buildMasterVersion;
            private readonly Exception error;

            internal UpdateInfo(Version buildMasterVersion, Exception error)
            {
                this.buildMasterVersion = buildMasterVersion;
                this.error = error;
            }

            /// <summary>
            /// The newest BuildMaster version; throws when the feed could not be read.
            /// </summary>
            public Version BuildMasterVersion => this.error == null ? this.buildMasterVersion : throw new InvalidOperationException("Update information is not available: " + this.error.Message, this.error);
        }
    }
}
