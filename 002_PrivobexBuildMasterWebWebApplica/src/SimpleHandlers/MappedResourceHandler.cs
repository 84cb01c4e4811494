/*
 * Redirects any URL under /resources/mapped/ to the rest of its path, and returns null for other
 * URLs so other handlers can take them.
 */
using System;
using System.Web;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    internal sealed class MappedResourceHandler : Handler
    {
        public override IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            if (args.Url.StartsWith("/resources/mapped/", StringComparison.OrdinalIgnoreCase))
            {
                return new RedirectHandler(args.Url.Substring("/resources/mapped/".Length - 1), true, true).GetHttpHandler(args);
            }
            else
            {
                return null;
            }
        }
    }
}
