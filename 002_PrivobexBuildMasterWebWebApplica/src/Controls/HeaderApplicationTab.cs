/*
 * Renders the header's application search box: a hidden input plus a script that starts a
 * client-side navigator with JSON settings. The settings carry the user's favorite applications
 * and a data URL for GetApplications, an AJAX method the client calls with a search term.
 * GetApplications searches applications and loads groups at the same time, keeps the applications
 * the user may view, and passes both to ApplicationNavigationTree. The tree nests them by parent
 * id into ApplicationNavigationMenuItem objects. A group item's id has a "g" prefix, and an
 * application's id is the bare number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Diagnostics;
using static Privobex.PrivobexLib.Util;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using DT = System.Data;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public sealed class HeaderApplicationTab : SimplePageControl, ISimpleControl
    {
        /// <summary>
        /// The current application, if any; its name becomes the placeholder and its id the
        /// preselected value.
        /// </summary>
        private ApplicationId? ApplicationId { get; }
        public HeaderApplicationTab(ApplicationId? applicationId)
        {
            this.ApplicationId = applicationId;
        }

        /// <summary>
        /// Returns null when there is no user context, no favorite ids, or no ids that match an
        /// application. Otherwise it returns one "Favorites" node with the matches as children. The
        /// ids are joined with commas, e.g. [3, 7] becomes "3,7".
        /// </summary>
        private static object GetFavoriteApplications()
        {
            if (!WebUserContext.IsAvailable)
                return null;

            var ids = UserConfig.FavoriteApplicationIds.ToList();
            if (ids.Count == 0)
                return null;

            var favorits = DB.Applications_GetSpecifiedApplications(string.Join(",", ids));
            if (favorits.Count == 0)
                return null;

            return new ApplicationNavigationMenuItem[]
            {
                new ApplicationNavigationMenuItem(
                    id: "f",
                    text: "Favorites",
                    children: from  a in favorits
                              select new ApplicationNavigationMenuItem(a)
                )
            };
        }

        /// <summary>
        /// Both queries start before the await so they run concurrently, and reading Result
        /// afterwards does not block because WhenAll has finished them. Applications that fail the
        /// ViewApplication check for their group are dropped before the tree is built.
        /// </summary>
        [AjaxMethod]
        private static async Task<object> GetApplications(string searchTerm)
        {
            if (!WebUserContext.IsAvailable)
                return null;

            var appsTask = DB.Applications_SearchApplicationsAsync(searchTerm);
            var appGroupsTask = DB.ApplicationGroups_GetApplicationGroupsAsync();

            await Task.WhenAll(appsTask, appGroupsTask);
            var applications = appsTask.Result.Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewApplication, a.ApplicationGroup_Id, a.Application_Id)).ToList();

            var tree = new ApplicationNavigationTree(applications, appGroupsTask.Result);

            return tree.Enumerate();
        }

        private sealed class ApplicationNavigationTree
        {
            /// <summary>
            /// Groups are keyed by parent id, and a null parent maps to 0, so top-level groups sit
            /// under key 0. Applications are keyed the same way by their group.
            /// </summary>
            private ILookup<int, ApplicationGroups> groupedApplicationGroups;
            private ILookup<int, Applications_Slim> groupedApplications;

            public ApplicationNavigationTree(IEnumerable<Applications_Slim> applications, IEnumerable<ApplicationGroups> applicationGroups)
            {
                this.groupedApplicationGroups = applicationGroups.ToLookup(g => g.Parent_ApplicationGroup_Id.GetValueOrDefault());
                this.groupedApplications = applications.ToLookup(a => a.ApplicationGroup_Id.GetValueOrDefault());
            }

            public IEnumerable<ApplicationNavigationMenuItem> Enumerate()
            {
                // An ILookup gives an empty sequence for a missing key, so groups and applications
                // with no children need no key checks.
                var topLevelGroups = this.groupedApplicationGroups[0];
                var topLevelApps = this.groupedApplications[0];

                // Only top-level groups with no application anywhere beneath them are pruned;
                // empty nested groups stay. Top-level applications follow all the groups. The
                // children are lazy LINQ sequences, so the recursion runs whenever they are
                // enumerated: once by the pruning check and again during serialization.
                return topLevelGroups.Select(g => this.BuildNavigationMenuItemRecursive(g)).Where(i => ContainsAnyDescendantApplications(i)).Concat(topLevelApps.Select(a => new ApplicationNavigationMenuItem(a)));
            }

            /// <summary>
            /// A child counts as an application when its id lacks the "g" prefix. An empty id, as
            /// on the depth error item, also counts.
            /// </summary>
            private static bool ContainsAnyDescendantApplications(ApplicationNavigationMenuItem i)
            {
                return i.children.Any(c => !c.id.StartsWith("g") || ContainsAnyDescendantApplications(c));
            }

            /// <summary>
            /// Depth 0 is a top-level group. A group reached at depth 26 is replaced by a logged
            /// error and an "Error" item, so the recursion is bounded.
            /// </summary>
            private ApplicationNavigationMenuItem BuildNavigationMenuItemRecursive(ApplicationGroups applicationGroup, int depth = 0)
            {
                if (depth > 25)
                {
                    Logger.Error("Navigation menu depth is too large (depth should be < 25)");
                    return new ApplicationNavigationMenuItem("", "Error");
                }

                var childGroups = this.groupedApplicationGroups[applicationGroup.ApplicationGroup_Id];
                var childApps = this.groupedApplications[applicationGroup.ApplicationGroup_Id];

                return new ApplicationNavigationMenuItem(
                    "g" + applicationGroup.ApplicationGroup_Id,
                    applicationGroup.ApplicationGroup_Name,
                    children: childGroups.Select(g => this.BuildNavigationMenuItemRecursive(g, depth + 1)).Concat(
                        childApps.Select(a => new ApplicationNavigationMenuItem(a))
                    )
                );
            }

        }

        private sealed class ApplicationNavigationMenuItem
        {
            /// <summary>
            /// Text is HTML-encoded here, so callers pass raw names.
            /// </summary>
            public ApplicationNavigationMenuItem(string id, string text, IEnumerable<ApplicationNavigationMenuItem> children = null)
            {
                this.id = id;
                this.text = text.HtmlEncode();
                this.children = children;
            }

            /// <summary>
            /// An application item uses the bare numeric id, e.g. "12", while group ids look like
            /// "g5".
            /// </summary>
            public ApplicationNavigationMenuItem(Applications_Slim app)
                : this(app.Application_Id.ToString(), app.Application_Name)
            {
            }

            public ApplicationNavigationMenuItem(Applications_Slim app, IEnumerable<ApplicationNavigationMenuItem> children)
                : this(app)
            {
                this.children = children;
            }

            /// <summary>
            /// The lowercase names carry through as the serialized keys id, text and children.
            /// </summary>
            public string id { get; }
            public string text { get; }
            public IEnumerable<ApplicationNavigationMenuItem> children { get; }
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Nothing is rendered without a user context, in line with the null returns of both
            // data methods.
            if (!WebUserContext.IsAvailable)
                return;
            writer.Write("<div id=\"header-app-search\">");
            writer.Write("<input type=\"hidden\" id=\"privobex-bm-appnav\" />");
            writer.Write("</div>");
            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$(function(){");
            writer.Write("$('#privobex-bm-appnav').inedobm_appnav(");
            // The placeholder is HTML-encoded. Selected is null when no application is current,
            // and newApplicationUrl is null unless the user may create applications.
            JavaScript.WriteJson(
                writer,
                new
                {
                    applicationDataUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<string, object>(GetApplications)),
                    favorites = GetFavoriteApplications(),
                    placeholder = (this.ApplicationId?.Name ?? "Search applications...").HtmlEncode(),
                    selected = this.ApplicationId?.Id.ToString(),
                    allApplicationsUrl = AllApplicationsPage.BuildUrl(),
                    newApplicationUrl = WebUserContext.CanPerformTask(BuildMasterSecuredTask.CreateApplication) ? CreateNewApplicationPage.BuildUrl() : null,
                    readOnly = false
                }
            );

            writer.Write(");});");
            writer.Write("</script>");
        }
    }
}
