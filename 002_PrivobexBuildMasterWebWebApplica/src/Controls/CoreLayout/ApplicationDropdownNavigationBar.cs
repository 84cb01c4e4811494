/*
 * Writes an application's section navigation. When it renders, it reads the current page's
 * ApplicationNavigationCategoryAttribute and rebuilds a list of five links under
 * /applications/{ApplicationId}. It then marks the link whose category matches. ApplicationId must
 * be set before rendering, because every URL is built from it at that point.
 */
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout
{
    /// <summary>
    /// The sections of an application's pages (<see cref="PrimaryApplicationNavigationCategory"/>),
    /// each a link to the section's first page under /applications/{id}, written as underlined tabs; the
    /// section of the page being shown is marked selected.
    /// </summary>
    internal sealed class ApplicationDropdownNavigationBar : Div
    {
        public ApplicationDropdownNavigationBar()
        {
            this.Classes.Add("application-navigation-bar");
        }

        public int ApplicationId { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var prefix = "/applications/" + this.ApplicationId;
            // The attribute is read with inheritance, so a page whose base class carries it
            // counts. With no page or no attribute, current stays null and no tab is selected.
            var current = (this.Page?.GetType().GetCustomAttributes(typeof(PageFree.ApplicationNavigationCategoryAttribute), true) is object[] a && a.Length > 0)
                ? ((PageFree.ApplicationNavigationCategoryAttribute)a[0]).Category
                : (PrimaryApplicationNavigationCategory?)null;

            var links = new Ul(
                Item(PrimaryApplicationNavigationCategory.Overview, "Overview", prefix + "/overview", current),
                Item(PrimaryApplicationNavigationCategory.Builds, "Builds & Releases", prefix + "/builds", current),
                Item(PrimaryApplicationNavigationCategory.DeploymentPlans, "Pipelines & Scripts", prefix + "/pipelines", current),
                Item(PrimaryApplicationNavigationCategory.ConfigurationAndDatabases, "Configuration Files", prefix + "/configuration-files", current),
                Item(PrimaryApplicationNavigationCategory.Settings, "Settings", prefix + "/settings", current)
            );
            links.Classes.Add("underlined-tabs");
            // The list is rebuilt on every render, so clearing first keeps a second WriteHtml call
            // from adding it twice.
            this.Controls.Clear();
            this.Controls.Add(links);
            base.WriteHtml(writer);
        }

        private static Li Item(PrimaryApplicationNavigationCategory category, string text, string url, PrimaryApplicationNavigationCategory? current)
        {
            var li = new Li(new A(url, text));
            // This is a lifted nullable comparison: for example, a current value of Builds selects
            // only the "Builds & Releases" item.
            if (category == current)
                li.Classes.Add("selected");
            return li;
        }
    }
}
