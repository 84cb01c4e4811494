// Replacement for the outside Privobex.Web library: small HttpContext/HttpResponse helpers.
using System;
using System.Web;

namespace Privobex.Web
{
    public static class HttpExtensions
    {
        /// <summary>True when the client accepts a gzip-compressed response.</summary>
        public static bool CompressionSupported(this HttpContext context) =>
            (context.Request.Headers["Accept-Encoding"] ?? string.Empty).IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Redirects permanently (301) without throwing and ends the request once the handler returns.</summary>
        public static void RedirectPermanentAndCompleteRequest(this HttpResponse response, string url)
        {
            response.RedirectPermanent(url, false);
            HttpContext.Current?.ApplicationInstance?.CompleteRequest();
        }

        /// <summary>Redirects without throwing and ends the request once the handler returns.</summary>
        public static void RedirectAndCompleteRequest(this HttpResponse response, string url)
        {
            response.Redirect(url, false);
            HttpContext.Current?.ApplicationInstance?.CompleteRequest();
        }

        /// <summary>
        /// Sets Last-Modified; returns true (and answers 304) when the client's copy is current.
        /// </summary>
        public static bool EnableCaching(this HttpContext context, DateTime lastModified)
        {
            lastModified = new DateTime(lastModified.Ticks - lastModified.Ticks % TimeSpan.TicksPerSecond, lastModified.Kind);
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            context.Response.Cache.SetLastModified(lastModified);
            if (DateTime.TryParse(context.Request.Headers["If-Modified-Since"], out var since) && since.ToUniversalTime() >= lastModified.ToUniversalTime())
            {
                context.Response.StatusCode = 304;
                return true;
            }
            return false;
        }
    }
}
