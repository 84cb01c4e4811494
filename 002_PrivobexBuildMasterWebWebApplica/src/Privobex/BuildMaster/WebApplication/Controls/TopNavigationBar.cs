/*
 * Builds the top navigation bar from the request path. When the path starts with
 * /applications/{id}, that ID scopes the Builds, Releases and Pipelines links to the application,
 * adds an item that links to its overview, and is passed to HeaderApplicationTab. Otherwise the
 * links point at the global pages.
 */
using System;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Security;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;

namespace Privobex.BuildMaster.WebApplication.Controls
{
    internal sealed class TopNavigationBar : Div
    {
        private ApplicationId? ApplicationId { get; }

        /// <summary>
        /// The bar at the top of every page: the logo (home), the main sections, and, on a page under
        /// /applications/{id}, that application's sections.
        /// </summary>
        public TopNavigationBar(HttpContext context)
        {
            this.ID = "top-navigation";
            // A null context gives an empty path, which cannot match, so the bar falls back to
            // global links.
            var match = System.Text.RegularExpressions.Regex.Match(context?.Request.Url.AbsolutePath ?? string.Empty, "^/applications/(?<id>[0-9]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // TryParse rejects a number too large for an int, and such a path is treated as having
            // no application.
            if (match.Success && int.TryParse(match.Groups["id"].Value, out int id))
                this.ApplicationId = new ApplicationId(id);

            this.Controls.Add(new A("/", new Img { Src = "/Resources/Images/Layout/logo.png", Alt = "BuildMaster" }) { Class = "logo" });

            // For ID 42 the prefix is "/applications/42", which gives links such as
            // "/applications/42/builds". Without an ID the links are plain "/builds" and so on.
            var prefix = this.ApplicationId is ApplicationId appId ? "/applications/" + appId.Id : string.Empty;
            var sections = new Ul(
                new Li(new A("/all-applications", "Applications")),
                new Li(new A(prefix + "/builds", "Builds")),
                new Li(new A(prefix + "/releases", "Releases")),
                new Li(new A(prefix + "/pipelines", "Pipelines"))
            ) { Class = "sections" };
            if (this.ApplicationId is ApplicationId a)
                sections.Controls.Insert(1, new Li(new A(prefix + "/overview", ApplicationCache.GetApplication(a)?.Application_Name ?? "Application")) { Class = "application" });
            // Added after the insert, so Administration always ends the list.
            if (!WebUserContext.IsAnonymous && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
                sections.Controls.Add(new Li(new A("/administration", "Administration")));
            this.Controls.Add(sections);
            this.Controls.Add(new HeaderApplicationTab(this.ApplicationId));
        }
    }
}
