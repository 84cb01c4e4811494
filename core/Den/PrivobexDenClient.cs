// Stand-in for the client of the extension gallery and update feed: it reads the feed the
// Extensions.UpdateFeedUrl setting names, a plain JSON document (see below). The setting is empty by
// default: then the feed has nothing and no request is made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Den
{
    /// <summary>
    /// Reads an update feed: a JSON document at the feed URL,
    /// { "buildMasterVersion": "x.y.z", "extensions": [ { "name", "title", "version", "description", "iconUrl", "downloadUrl" } ] }.
    /// </summary>
    public sealed class PrivobexDenClient
    {
        public PrivobexDenClient(string feedUrl)
        {
            this.FeedUrl = feedUrl;
        }

        public string FeedUrl { get; }

        public async Task<IReadOnlyList<PrivobexDenExtension>> GetExtensionsAsync() => (await this.GetFeedAsync().ConfigureAwait(false))?.Extensions ?? new List<PrivobexDenExtension>();

        /// <summary>
        /// Saves the extension's package in the directory; throws when the feed names no download.
        /// </summary>
        public async Task DownloadFileAsync(PrivobexDenExtension extension, string targetDirectory)
        {
            if (extension == null)
                throw new ArgumentNullException(nameof(extension));
            if (string.IsNullOrEmpty(extension.DownloadUrl))
                throw new InvalidOperationException($"The update feed has no download for {extension.Name}.");

            Directory.CreateDirectory(targetDirectory);
            using (var client = new HttpClient())
            using (var stream = await client.GetStreamAsync(extension.DownloadUrl).ConfigureAwait(false))
            using (var file = File.Create(Path.Combine(targetDirectory, extension.Name + ".upack")))
            {
                await stream.CopyToAsync(file).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The feed, or null when no feed URL is set.
        /// </summary>
        internal async Task<Feed> GetFeedAsync()
        {
            if (string.IsNullOrWhiteSpace(this.FeedUrl))
                return null;

            using (var client = new HttpClient())
            {
                var text = await client.GetStringAsync(this.FeedUrl).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<Feed>(text);
            }
        }

        internal sealed class Feed
        {
            [JsonProperty("buildMasterVersion")]
            public Version BuildMasterVersion { get; set; }
            [JsonProperty("extensions")]
            public List<PrivobexDenExtension> Extensions { get; set; }
        }
    }

    public sealed class PrivobexDenExtension
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("version")]
        public Version Version { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("iconUrl")]
        public string IconUrl { get; set; }
        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }
    }
}
