/*
 * Detail page for one environment, with a breadcrumb, associated servers, a variable summary, edit
 * and purge buttons, and a table of descendants. One database call returns both the environment
 * row and its servers, and an unknown id throws ArgumentException. Each server row shows an icon
 * chosen by agent configuration and links to the server's details page. The edit and purge buttons
 * open the modal pages in this folder and appear only with manage permission while infrastructure
 * sync is off.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Layout = Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments
{
    [CanonicalUrl("/administration/environments/environment")]
    internal sealed class EnvironmentPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int EnvironmentId { get; set; }

        public static string BuildUrl(int environmentId)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<EnvironmentPage>(Privobex.Web.PageFree.SimplePageBase.Arg(nameof(EnvironmentId), environmentId));
        }

        protected override void CreateChildControls()
        {
            // Computed once and reused by the servers edit link and the action buttons.
            var canManageEnvironments = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageSystemInfrastructure);
            // The result carries both the Environments_Extended rows and the Servers rows used
            // below.
            var environmentData = DB.Environments_GetEnvironment(this.EnvironmentId);
            var environment = environmentData.Environments_Extended.FirstOrDefault();
            // An unknown id throws here instead of rendering an empty page.
            if (environment == null)
                throw new ArgumentException("Invalid environment ID.");

            this.Title = environment.Environment_Name + " Environment";

            var ctlServerList = new StyledTable();
            // Each row holds a 16px icon, a non-breaking space and a link to the server's details
            // page.
            foreach (var s in environmentData.Servers)
            {
                ctlServerList.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new Img(GetServerIconUrl(s)) { Style = "width: 16px; height: 16px;" },
                            new LiteralHtml("&nbsp;"),
                            new A(Pages.Infrastructure.Servers.ServerDetailsPage.BuildUrl(s.Server_Id), s.Server_Name)
                        )
                    )
                );
            }

            // The "no servers" paragraph shows only when the server list is empty. The purge modal
            // uses RefreshOnClose. DescendantEnvironmentsTable receives this environment, so it
            // lists only the environments below it.
            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "Admin", Pages.Administration.AdministrationOverviewPage.BuildUrl() },
                    { "Environments", EnvironmentOverviewPage.BuildUrl() },
                    environment.Environment_Name
                },
                new Layout.ContentContainer(
                    new InfrastructureSyncWarningBox(),
                    new Layout.TwoColumnContainer(
                        new Layout.TitledContainer(
                            new Layout.TitledContainerHeading("Associated Servers", new ModalHyperLink(Pages.Infrastructure.Servers.EnvironmentServersPage.BuildUrl(this.EnvironmentId), "edit")
                            {
                                Visible = canManageEnvironments && !BuildMasterConfig.InfrastructureSync.Enabled
                            }),
                            ctlServerList,
                            new P("There are no servers associated with this environment.") { Visible = environmentData.Servers.Count == 0 }
                        ),
                        new Div(new VariableSummary(environment.Environment_Id))
                    ),
                    new Layout.ActionButtonContainer(
                        new OpenModalButtonLink
                        {
                            Href = CreateOrEditEnvironmentPage.BuildUrl(this.EnvironmentId),
                            InnerText = "Edit Environment"
                        },
                        new OpenModalButtonLink
                        {
                            Href = DeleteEnvironmentPage.BuildUrl(this.EnvironmentId),
                            RefreshOnClose = true,
                            InnerText = "Purge Environment",
                            ModalHeight = 300,
                            Class = "button solid red"
                        }
                        )
                        { Visible = canManageEnvironments && !BuildMasterConfig.InfrastructureSync.Enabled },
                    new Layout.TitledContainer(
                        new Layout.TitledContainerHeading("Descendant Environments"),
                        new DescendantEnvironmentsTable(environment)
                    )
                )
            );
        }
        /// <summary>
        /// Picks the primary-server icon when Persistence.IsExactType reports the stored agent
        /// configuration as LocalAgent, and the generic server icon otherwise.
        /// </summary>
        private static string GetServerIconUrl(Privobex.BuildMaster.Data.Tables.Servers server)
        {
            return Persistence.IsExactType<LocalAgent>(server.Agent_Configuration) ? "/Resources/Images/Icons/primaryservericon.svg" : "/Resources/Images/Icons/servericon.svg";
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
