/*
 * Lists the retention policies returned for YNIndicator.Yes in a table. Each row shows the
 * policy's retain count, size in MB and days, using a dash for unset values, and inactive policies
 * are faded and struck through. The name opens the create/edit modal, the run button opens the
 * run-now modal, and the delete button calls an AJAX handler after a confirmation and then
 * refreshes the table. Below the table are buttons to create a policy and to view purge history.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.RetentionPolicies;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Executions;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Retention
{
    [CanonicalUrl("/administration/retention/overview")]
    [PageTitle("Retention Policies Overview")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageRetention)]
    internal sealed class RetentionPoliciesOverviewPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RetentionPoliciesOverviewPage>();

        protected override void CreateChildControls()
        {
            var policies = DB.RetentionPolicies_GetRetentionPolicies(YNIndicator.Yes);

            // The delete buttons name this table in UpdateOnClose, so it is rendered with an id.
            var table = new StyledTable(new StyledTableHeaderRow("Name", "Retain Count", "Retain Size", "Retain Days", ""))
            {
                IsIdRequired = true
            };
            foreach (var policy in policies)
            {
                table.Rows.Add(
                    new StyledTableRow(
                        new ModalHyperLink(CreateOrEditRetentionPolicyPage.BuildUrl(policy.RetentionPolicy_Id), policy.GetFriendlyName()) { Style = policy.Active_Indicator ? "" : "opacity: 0.6; text-decoration: line-through;" }, 
                        policy.Retention_Count == null ? "-" : policy.Retention_Count.ToString(), 
                        policy.Retention_Size == null ? "-" : policy.Retention_Size.ToString() + " MB",
                        policy.Retention_Days_Count == null ? "-" : policy.Retention_Days_Count.ToString(),
                        new ActionButtonContainer(
                            new SmallRunButton { Href = RunRetentionNowPage.BuildUrl(policy.RetentionPolicy_Id) },
                            new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteRetentionPolicy, policy.RetentionPolicy_Id), "Are you sure you want to delete this retention policy?") { UpdateOnClose = table }
                        )
                    )
                );
            }

            // A placeholder row spanning all five columns keeps the empty table readable.
            if (!policies.Any())
            {
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no retention policies configured in the system.") { ColumnSpan = 5 }
                   )
                );
            }

            var banner = new BuildMasterBanner("Retention Policies");
            banner.Add("Admin", AdministrationOverviewPage.BuildUrl());

            this.MainContent.Add(
                banner,
                new ContentContainer(
                    table,
                    new ActionButtonContainer(
                        new OpenModalButtonLink { Href = CreateOrEditRetentionPolicyPage.BuildUrl(null), InnerText = "Create New Retention Policy" },
                        new ButtonLink { Classes = { "button", "solid", "blue" }, InnerText = "View Purge History", Href = ExecutionsOverviewPage.BuildUrl("R") }
                    )
                )
            );
        }

        /// <summary>
        /// Called from a row's delete button with that row's policy id, and deletes the policy
        /// through the database procedure.
        /// </summary>
        [AjaxMethod]
        private static void DeleteRetentionPolicy(int policyId)
        {
            DB.RetentionPolicies_DeleteRetentionPolicy(policyId);
        }
    }
}
