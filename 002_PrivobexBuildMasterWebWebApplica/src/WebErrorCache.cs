/*
 * Stores WebError details in the ASP.NET cache under a random key and returns that key, so the
 * details can be looked up later; WebError.Expired takes their place once the entry is gone.
 */
using System;
using System.Web.Caching;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication
{
    internal static class WebErrorCache
    {
        private const string Prefix = "CachedErrors_";

        public static string Add(WebError error)
        {
            // The key is a GUID written as 32 lowercase hex digits. The entry expires 15 minutes
            // after its last access and, at low priority, may be evicted sooner under memory
            // pressure.
            var key = Guid.NewGuid().ToString("n").ToLowerInvariant();
            PrivobexHttpContext.Current.Cache.Add(Prefix + key, error, null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(15), CacheItemPriority.Low, null);
            return key;
        }

        /// <summary>
        /// Never returns null: a missing or evicted entry, or one of another type, yields Expired,
        /// which carries status 410.
        /// </summary>
        public static WebError Get(string key) =>
            PrivobexHttpContext.Current.Cache.Get(Prefix + key) as WebError ?? WebError.Expired;
    }

    internal sealed class WebError
    {
        public static readonly WebError Expired = new WebError(System.Net.HttpStatusCode.Gone, "Cached Error Expired", new Exception("The cached error information has expired."));

        public WebError(System.Net.HttpStatusCode statusCode, string title, Exception ex)
        {
            this.StatusCode = statusCode;
            this.Title = title;
            this.Exception = ex;
        }

        public System.Net.HttpStatusCode StatusCode { get; }
        public string Title { get; }
        public Exception Exception { get; }
    }
}
