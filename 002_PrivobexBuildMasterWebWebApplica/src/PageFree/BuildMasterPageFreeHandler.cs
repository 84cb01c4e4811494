/*
 * Resolves request URLs to handlers, first directly and then under an "/applications/{id}" prefix.
 * A handler found directly is returned at once unless it is an application handler without
 * AllowGlobalAccess. Otherwise the prefix is stripped and the remainder resolved again, and only
 * an application handler is accepted. That handler is given the parsed id and returned only if the
 * application exists in the cache.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.PageFree
{
    internal sealed class BuildMasterPageFreeHandler : Handler
    {
        /// <summary>
        /// Group 1 holds the numeric id and group 2 holds the rest of the path.
        /// "/applications/5/settings" yields "5" and "/settings".
        /// </summary>
        private static readonly Regex appSlugRegex = new Regex(
            @"^/applications/(?<1>[0-9]+)(?<2>.*)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        );
        private readonly PageFreeHandler pageFree;

        public BuildMasterPageFreeHandler(Assembly assembly)
        {
            this.pageFree = new PageFreeHandler(assembly);
        }

        public override IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            // A null result, or an application handler lacking the attribute, falls through to the
            // prefixed lookup below.
            var handler = this.pageFree.GetHttpHandler(args);
            var appHandler = handler as IApplicationHandler;

            // if the global app handler was found, immediately return it
            if (handler != null && appHandler == null)
                return handler;

            // if a global handler that can work on both global and application pages, immediately return it
            if (appHandler?.GetType()?.GetCustomAttribute<AllowGlobalAccessAttribute>() != null)
                return handler;

            var match = appSlugRegex.Match(args.Url);
            if (!match.Success)
                return null;

            // Only the URL changes; context, request type and translated path are carried over.
            var newArgs = new GetHandlerParams(args.Context, args.RequestType, match.Groups[2].Value, args.PathTranslated);
            appHandler = this.pageFree.GetHttpHandler(newArgs) as IApplicationHandler;
            if (appHandler == null)
                return null;

            // Digits beyond the int range make int.Parse throw an OverflowException.
            var appId = new ApplicationId(int.Parse(match.Groups[1].Value));

            // The id is set before the existence check, but the handler is discarded if the
            // application is unknown.
            appHandler.ApplicationId = appId;
            if (ApplicationCache.GetApplication(appId) == null)
                return null;

            return appHandler;
        }
    }
}
