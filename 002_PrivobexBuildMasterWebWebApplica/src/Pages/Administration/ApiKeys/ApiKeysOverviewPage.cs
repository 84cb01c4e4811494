/*
 * Lists every stored API key with its text, description and a summary of the APIs it may reach.
 * Each row has links to edit the key, delete it, or view its access logs. Each database row's
 * configuration XML is deserialized into an ApiKey, and GetDescription turns that object's boolean
 * flags into the summary cell. The "Create API Key" button opens EditApiKeyPage with a null id and
 * is tied to the table through UpdateOnClose.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using System.Linq;
using Privobex.Serialization;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using System.Collections.Generic;
using System.Reflection;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.BuildMaster.ApiKeys;
using Privobex.Diagnostics;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    [PageTitle("API Keys")]
    [CanonicalUrl("/administration/api-keys")]
    [SecuredTaskRequired(BuildMasterSecuredTask.GlobalConfig)]
    internal sealed class ApiKeysOverviewPage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ApiKeysOverviewPage>();
        }

        protected override void CreateChildControls()
        {
            // ToList materializes the keys once, so the empty-row check and the table rows use the
            // same deserialized objects.
            var keys = (
                from k in DB.Context.Default.ApiKeys_GetApiKeys()
                select new
                {
                    Data = k,
                    Key = Persistence.DeserializeFromPersistedObjectXml<ApiKey>(k.ApiKey_Configuration, true)
                }).ToList();

            var table = new StyledTable(
                new StyledTableHeaderRow(
                    "Key",
                    "Accessible APIs",
                    new StyledTableHeaderCell(" ") { Style = "width: 130px;" }
                ),
                from k in keys
                select new StyledTableRow(
                    new Div(
                        k.Data.ApiKey_Text,
                        new P(k.Data.ApiKey_Description ?? "") { Style = "font-size: 11px; margin: 0;" }
                    ),
                    GetDescription(k.Key),
                    new ActionButtonContainer(
                        new ModalHyperLink(EditApiKeyPage.BuildUrl(k.Data.ApiKey_Id), "edit"),
                        " | ",
                        new ModalHyperLink(DeleteApiKeyPage.BuildUrl(k.Data.ApiKey_Id), "delete"),
                        " | ",
                        new A(ApiKeyLogsPage.BuildUrl(k.Data.ApiKey_Id), "logs")
                    )
                ),
                new StyledTableRow(new StyledTableCell("No API keys exist") { ColumnSpan = 3 })
                {
                    // The "No API keys exist" row is visible only when the list is empty.
                    Visible = keys.Count == 0
                }
            );

            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(
                    new ApiKeysTabs(ApiKeysTabs.SelectedTab.ApiKeys),
                    InfoBox.Info("API keys are used to grant programmatic access to BuildMaster, and allows scripts, tools, and other integrations to automate and interact with the system. See our ", PrivobexDocsLink.BuildMasterApiEndpoints("BuildMaster API Endpoints & Methods Documentation"), " for more information."),
                    table,
                    new ActionButtonContainer(new OpenModalButtonLink(EditApiKeyPage.BuildUrl(null), "Create API Key") { UpdateOnClose = table })
                )
            );
        }

        /// <summary>
        /// Builds the "Accessible APIs" cell. If every readable and writable bool property on the
        /// key is true, the cell says "Unrestricted access". Otherwise it names each granted API.
        /// If none of the checked flags is set, it says "Key blocked from all access".
        /// </summary>
        private StyledTableCell GetDescription(ApiKey key)
        {
            var type = key.GetType();
            // Reflection on the key's runtime type selects public bool properties that have both a
            // getter and a setter. The sequence is lazy and is evaluated by All below.
            var allProperties = type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.PropertyType == typeof(bool)).Select(p => (bool)p.GetValue(key));

            // All returns true for an empty sequence, so a key type without such properties also
            // counts as unrestricted.
            var allEnabled = allProperties.All(t => t);
            if (allEnabled)
            {
                return new StyledTableCell(
                    new InfoBlock("Unrestricted access")
                    {
                        BlockType = InfoBlockType.User,
                        Solid = false
                    }
                );
            }

            var permissionsList = new List<string>();

            if (key.AllowNativeApi)
            {
                permissionsList.Add("Native API");
            }

            // The two infrastructure flags collapse into one entry. Both set gives "Infrastructure
            // API", and only the view flag gives "Infrastructure API (view only)".
            if (key.CanViewInfrastructure && key.CanUpdateInfrastructure)
            {
                permissionsList.Add("Infrastructure API");
            }
            else if (key.CanViewInfrastructure)
            {
                permissionsList.Add("Infrastructure API (view only)");
            }
            else if (key.CanUpdateInfrastructure)
            {
                permissionsList.Add("Infrastructure API (update only)");
            }

            if (key.AllowReleaseAndPackageDeploymentApi)
            {
                permissionsList.Add("Release & Build Deployment API");
            }

            if (key.AllowApplicationManagementApi)
            {
                permissionsList.Add("Application Management API");
            }

            if (key.AllowVariablesManagementApi)
            {
                permissionsList.Add("Variables API");
            }

            if (key.AllowCIBadgeApi)
            {
                permissionsList.Add("CI Badge API");
            }

            // This looks only at the flags tested above. A key whose only true bool property is
            // some other one still reaches this blocked message.
            if (permissionsList.Count == 0)
            {
                return new StyledTableCell(
                    new InfoBlock("Key blocked from all access")
                    {
                        BlockType = InfoBlockType.Deleted,
                        Solid = false
                    }
                );
            }

            // Names are joined in a fixed order; for example AllowNativeApi and
            // AllowVariablesManagementApi give "Native API, Variables API".
            return new StyledTableCell(string.Join(", ", permissionsList));
        }
    }
}
