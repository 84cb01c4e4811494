/*
 * Shows a modal form that rejects one build and accepts an optional note, then closes itself and
 * refreshes the page that opened it. The build row is fetched at most once through a lazy value.
 * Both the application-id security property and the form rendering read that value. The reject
 * action runs only when the posted-back button is clicked.
 */
using System;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [CanonicalUrl("/builds/reject-build")]
    [SecuredTaskRequired(BuildMasterSecuredTask.EditBuild)]
    [ModalPage]
    internal sealed class RejectBuildPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        private readonly Lazy<Builds_Extended> build;

        public RejectBuildPage()
        {
            // The lambda reads BuildId when the value is first requested, not here, so it sees the
            // query-string value bound after construction.
            this.build = new Lazy<Builds_Extended>(() => DB.Builds_GetBuildById(this.BuildId));
        }

        [QueryStringArgument]
        public int BuildId { get; set; }

        /// <summary>
        /// Yields null if the lookup returned no build.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.build.Value?.Application_Id;

        public static string BuildUrl(int buildId) => HttpArgumentProvider.BuildUrl<RejectBuildPage>(SimplePageBase.Arg(nameof(BuildId), buildId));

        protected override void CreateChildControls()
        {
            var build = this.build.Value;
            this.Title = "Reject Build " + build.Build_Number;

            var txtRejectionComments = new AhTextArea { Rows = 4, ID = "txtRejectionComments" };

            var btnUnapprove = new PostBackButtonLink
            {
                Click = () =>
                {
                    // The note is trimmed before it is passed to the rejection call, so
                    // surrounding whitespace is never stored.
                    DB.Builds_RejectBuild(this.BuildId, AH.NullIf(txtRejectionComments.Value.Trim(), string.Empty));
                    this.CloseModalWindow(refreshParent: true);
                },
                InnerText = "Reject Build",
                Class = "button solid orange"
            };

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, new P("Rejecting this build will prevent it from advancing to any further stages.")),
                new SlimFormField("Rejection note:", txtRejectionComments),
                new ActionButtonContainer(
                    btnUnapprove,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
