using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls
{
    /// <summary>
    /// A control for selecting a single Release
    /// </summary>
    internal sealed class ReleasePicker : SelectList
    {
        private readonly IEnumerable<IReleaseData> releases;

        public ReleasePicker()
        {
        }
        public ReleasePicker(IEnumerable<IReleaseData> releases)
        {
            this.releases = releases;
        }
        /// <summary>
        /// Application ID for filtering the list
        /// </summary>
        public int ApplicationId { get; set; }
        /// <summary>
        /// Whether to show only releases that are "Active"
        /// </summary>
        public bool OnlyActiveReleases { get; set; }
        /// <summary>
        /// Whether to set the initial value to a known release number, or empty string
        /// </summary>
        public string SelectedReleaseNumber { get; set; }

        /// <summary>
        /// shows a "create release" option that takes user to CreateRelease page
        /// </summary>
        public bool ShowCreateOption { get; set; }
        /// <summary>
        /// shows a "no release" option
        /// </summary>
        public bool ShowNoReleaseOption { get; set; }
        /// <summary>
        /// Allow a selection of "all releases", which has a value of ""
        /// </summary>
        public bool AllowAllReleases { get; set; }

        /// <summary>
        /// Custom text to use for AllowAllReleases
        /// </summary>
        public string AllReleasesText { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            base.WriteHtml(writer);

            writer.Write(@"<script type=""text/javascript"">");
            // The control ID is put directly into the script to start the client-side picker for
            // this select element.
            writer.Write("$(function(){inedobmx_ReleasePicker('" + this.ID + "');});");
            writer.Write(@"</script>");
        }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // Releases passed to the constructor take priority; otherwise every release of
            // ApplicationId is loaded.
            var allReleases = this.releases ?? DB.Releases_GetReleasesSlim(this.ApplicationId, releaseStatus_Active: null, rowCount: null, releaseNumber: null);

            if (this.OnlyActiveReleases)
                allReleases = allReleases.Where(r => r.ReleaseStatus_Name == "Active");

            // The "no release" and "all releases" options both have the empty value and are listed
            // before any release.
            if (this.ShowNoReleaseOption)
                this.Items.Add(new SelectListItem("no release", ""));

            if (this.AllowAllReleases)
                this.Items.Add(new SelectListItem(this.AllReleasesText ?? "", ""));

            foreach (var release in allReleases)
            {
                // Releases whose pipeline id cannot be built are skipped, not listed without
                // colour.
                var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, (Privobex.BuildMaster.ApplicationId)(int?)release.Application_Id, release.Pipeline_Name);
                if (pipelineId == null)
                {
                    continue;
                }
                var result = PipelineCache.GetPipeline(pipelineId);
                var listItem = new SelectListItem(release.Release_Name, release.Release_Number);
                // The pipeline name and colour go into data attributes for the client script; a
                // missing pipeline gives a null colour.
                listItem.Attributes.Add("data-wfnam", release.Pipeline_Name);
                listItem.Attributes.Add("data-wfcol", result.Pipeline?.Color);
                this.Items.Add(listItem);
            }

            // The create option is shown only when it was asked for and the user may create
            // releases in this application.
            if (this.ShowCreateOption && WebUserContext.CanPerformTask(BuildMasterSecuredTask.CreateRelease, applicationId: this.ApplicationId))
            {
                var request = HttpContext.Current.Request;
                var createItem = new SelectListItem("Create...", "create");
                // Marked disabled so it cannot become the submitted value; its data-url holds the
                // target, whose return URL is the current page.
                createItem.Attributes.Add("disabled", "disabled");

                createItem.Attributes.Add("data-url", SelectReleaseTemplatePage.BuildUrl((Privobex.BuildMaster.ApplicationId)(int?)this.ApplicationId, returnUrl: request.RawUrl));

                this.Items.Add(createItem);
            }

            // A given release number is selected; otherwise, with "no release" shown,
            // SelectedReleaseNumber is set to the empty string.
            if (this.SelectedReleaseNumber != null)
                this.SelectedValue = this.SelectedReleaseNumber;
            else if (this.ShowNoReleaseOption)
                this.SelectedReleaseNumber = "";
        }

        /// <summary>
        /// The posted value is the selected release number ("" for no release or all releases).
        /// </summary>
        protected override void LoadValue(string value)
        {
            base.LoadValue(value);
            if (value != null)
                this.SelectedReleaseNumber = value;
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            return new JavascriptResource[]
            {
                new JavascriptResource("/Controls/ReleasePicker.js", PrivobexLibWebCR.select2)
            };
        }
    }
}
