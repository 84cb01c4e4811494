/*
 * Serves a fixed robots.txt that tells every crawler to stay out of two path prefixes, one of them
 * the API.
 */
using System.Web;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/robots.txt")]
    internal sealed class RobotsHandler : IHttpHandler
    {
        /// <summary>
        /// Holds no per-request state, so one instance may serve many requests.
        /// </summary>
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            // Marks the response as publicly cacheable.
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            context.Response.Output.WriteLine("User-agent: *");
            context.Response.Output.WriteLine("Disallow: /0x44/");
            context.Response.Output.WriteLine("Disallow: /api/");
        }
    }
}
