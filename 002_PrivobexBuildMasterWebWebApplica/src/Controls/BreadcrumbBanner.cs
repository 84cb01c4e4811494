/*
 * Builds a page header that holds a breadcrumb trail and an H1 heading inside one banner section,
 * and gives constructors that fill it from different execution records. Every constructor chains
 * to the parameterless one, which creates the heading, breadcrumb and banner and adds the banner
 * as the element's child. Add sorts each entry: an entry with a URL becomes a breadcrumb link, and
 * one without a URL sets the heading text. WriteHtml writes only the inner HTML, so the element
 * adds no wrapper markup of its own around the banner.
 */
using System.Collections;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class BreadcrumbBanner : Element, IEnumerable
    {
        public BreadcrumbBanner()
            : base("uninclused")
        {
            this.Heading = new H1();
            this.Breadcrumb = new Breadcrumb();
            this.Banner = new Banner(new BannerSection(this.Breadcrumb, this.Heading));
            this.Controls.Add(this.Banner);
        }
        /// <summary>
        /// Extra sections are appended after the default breadcrumb-and-heading section, so the
        /// breadcrumb section stays first.
        /// </summary>
        public BreadcrumbBanner(params BannerSection[] sections)
            : this()
        {
            this.Banner.Controls.Add(sections);
        }
        /// <summary>
        /// Application and release links are added only when their ids are present, and the null
        /// checks guard the int casts. The build link follows, and the creation date has no URL, so
        /// it becomes the heading.
        /// </summary>
        public BreadcrumbBanner(PipelineStageTargetExecutions_Extended exec) : this()
        {
            if(exec.Application_Id != null)
                this.Add(exec.Application_Name, ApplicationOverviewPage.BuildUrl((int)exec.Application_Id));
            if(exec.Release_Id != null)
                this.Add("Release " + exec.Release_Name, ReleaseOverviewPage.BuildUrl(exec.Application_Id, (int)exec.Release_Id));
            this.Add("Build " + exec.Build_Number, BuildOverviewPage.BuildUrl(exec));
            this.Add(exec.CreatedOn_Date.FormatUtcDateTime());
        }
        /// <summary>
        /// Builds the trail application &gt; Change Scripts, with the execution number as the
        /// heading, e.g. "Execution #42".
        /// </summary>
        public BreadcrumbBanner(DatabaseChangeScriptExecutions_Extended exec) : this()
        {
            this.Add(exec.Application_Name, ApplicationOverviewPage.BuildUrl(exec.Application_Id));
            this.Add("Change Scripts", ChangeScriptsOverviewPage.BuildUrl(exec.Application_Id));
            this.Add("Execution #" + exec.Execution_Id);
        }

        /// <summary>
        /// Builds the trail Administration &gt; Executions, with the execution type name as the
        /// heading.
        /// </summary>
        public BreadcrumbBanner(ManualExecutions_Extended exec) : this()
        {
            this.Add("Administration", AdministrationOverviewPage.BuildUrl());
            this.Add("Executions", ExecutionsOverviewPage.BuildUrl());
            this.Add(exec.ExecutionType_Name);
        }

        public Banner Banner { get; }
        public Breadcrumb Breadcrumb { get; }
        public H1 Heading { get; }

        /// <summary>
        /// A null or empty href both mean heading text, and a later URL-less call overwrites an
        /// earlier one.
        /// </summary>
        public void Add(string text, string href)
        {
            if (string.IsNullOrEmpty(href))
                this.Heading.InnerText = text;
            else
                this.Breadcrumb.Add(text, href);
        }

        public void Add(string text)
        {
            this.Add(text, null);
        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.WriteInnerHtml(writer);
        }

        /// <summary>
        /// IEnumerable lets callers use collection-initializer syntax, which C# allows only on
        /// IEnumerable types that have an Add method, e.g. { { "App", url }, "Heading" }.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return null;
        }
    }
}
