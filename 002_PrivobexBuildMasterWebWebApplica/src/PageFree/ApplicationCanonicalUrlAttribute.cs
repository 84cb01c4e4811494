/*
 * Maps a canonical path to a regex anchored under "/applications/{digits}", capturing the id in a
 * group named ApplicationId.
 */
using System.Text.RegularExpressions;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.PageFree
{
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    internal sealed class ApplicationCanonicalUrlAttribute : RegexUrlAttribute
    {
        public ApplicationCanonicalUrlAttribute(string canonicalUrl)
        {
            this.RootUrl = canonicalUrl;
        }

        public override string FullExpression
        {
            get
            {
                // "change-scripts/download-all" becomes
                // "^/applications/(?<ApplicationId>[0-9]+)/change-scripts/download-all$". An empty
                // root matches the application root itself.
                var escaped = Regex.Escape(this.RootUrl);
                if (!escaped.StartsWith("/") && escaped != "")
                    escaped = "/" + escaped;

                return ApplicationRootPath + escaped + "$";
            }
        }

        private const string ApplicationRootPath = @"^/applications/(?<ApplicationId>[0-9]+)";
    }
}
