/*
 * Administration page that lists every environment and offers buttons to resequence environments
 * or create one. The environment list comes from DescendantEnvironmentsTable with no start
 * environment, so the whole tree is shown. The action buttons appear only to users who can manage
 * infrastructure while infrastructure sync is off.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.Controls;
using Layout = Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments
{
    [CanonicalUrl("/administration/environments")]
    [PageTitle("Environments")]
    internal sealed class EnvironmentOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Returns the page URL with no query arguments.
        /// </summary>
        public static string BuildUrl(int? serverRoleId = null)
        {
            return BuildUrlBase<EnvironmentOverviewPage>();
        }

        protected override void CreateChildControls()
        {
            // The table is built first because its Visible flag decides whether the help box and
            // the resequence button are shown.
            var descendants = new DescendantEnvironmentsTable();

            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new Layout.ContentContainer(
                    new InfrastructureSyncWarningBox(),
                    descendants,
                    new InfoBox(InfoBoxType.Information, "You must have at least one environment configured for BuildMaster to function properly. An environment is a logical grouping of Servers, and generally describes one stage of the development process. See our ", PrivobexDocsLink.Environments("Environments Documentation"), " for more information.") { Visible = !descendants.Visible },
                    new Layout.ActionButtonContainer(
                        new ButtonLink { InnerText = "Resequence Environments", Href = ResequenceEnvironmentsPage.BuildUrl(), Class = "button solid grey", Visible = descendants.Visible },
                        new OpenModalButtonLink { InnerText = "Create Environment", Href = CreateOrEditEnvironmentPage.BuildUrl(), ModalHeight = 300 }
                    )
                    { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageSystemInfrastructure) && !BuildMasterConfig.InfrastructureSync.Enabled }
                )
            );
        }
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        protected override void AddSideBySideResources()
        {
            // Adds the stylesheet that belongs to this page.
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/infrastructure/environments/environmentoverviewpage.cs.css"));
        }
    }
}
