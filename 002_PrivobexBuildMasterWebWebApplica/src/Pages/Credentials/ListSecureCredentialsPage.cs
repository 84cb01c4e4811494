/*
 * Lists stored secure credentials as a table on either the global credentials page or an
 * application's settings page, with filters for credential type and application, and edit, convert
 * and delete actions. Each credential row is first deserialized, then kept or skipped by
 * permission, type and application filter before its cells are built. The effective application
 * filter comes from the page's ApplicationId, the Global tab flag and the optional
 * ApplicationIdFilter query argument. The table is the UpdateOnClose target of every modal and
 * button, so closing an edit, convert or create dialog or deleting a row refreshes it. Deletion
 * runs through an Ajax method that checks privileges again on the server.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Extensibility.Credentials;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials
{
    [CanonicalUrl("/secure-credentials")]
    [PageTitle("Secure Credentials")]
    [AllowGlobalAccess]
    internal sealed class ListSecureCredentialsPage : BuildMasterSimplePage, IApplicationHandler, IPrivilegesValidator
    {
        public static string BuildUrl(ApplicationId applicationId = default, bool? global = default) => BuildUrlBase<ListSecureCredentialsPage>(applicationId, Arg("Global", global));

        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationIdFilter { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool Global { get; set; }

        public ApplicationId ApplicationId { get; set; }

        protected override void CreateChildControls()
        {
            // When no explicit ApplicationIdFilter was given, the Global tab flag chooses between
            // ApplicationId.Global and the page's own application. For example, on application 5
            // with Global=false the filter is 5, and with Global=true it is ApplicationId.Global.
            var appIdFilter = this.ApplicationIdFilter.IsGlobal ? this.Global ? ApplicationId.Global : this.ApplicationId : this.ApplicationIdFilter;

            var appSelector = new Select(new Option("any", ""));
            // Applications are offered only on the global page, and only those where the user may
            // manage credentials.
            if (this.ApplicationId.IsGlobal)
                appSelector.Controls.AddRange(
                    from  a in ApplicationCache.GetApplications(false)
                    where WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageCredentialsOnApplication, applicationId: a.Application_Id)
                    select new Option(a.Application_Name, a.Application_Id.ToString())
                );

            var ddlType = new Select(
                new Option("any type", ""),
                from s in ExtensionsManager.GetComponentsByBaseClass<SecureCredentials>().OrderBy(s => s.Name)
                select new Option(s.Name, s.ComponentTypeNameAndAssembly)
            );

            var tblContent = new StyledTable(new StyledTableHeaderRow("Name", "Type", "Description", "Function Usage", "Scope", ""));
            // Each stored credential becomes at most one row.
            foreach (var cred in DB.Credentials_GetCredentials())
            {
                SecureCredentials obj = null;
                string loadError = null;
                try
                {
                    // A configuration that cannot be deserialized, including one of an unknown
                    // type, leaves obj null and records the message, so the row can still be shown
                    // with an error marker.
                    obj = cred.Configuration_Xml.DeserializeFromPersistedObjectXml<SecureCredentials>(throwIfUnknownType: true);
                }
                catch (Exception ex)
                {
                    loadError = ex.Message;
                }

                // Only credentials bound to an application are checked here; credentials with no
                // application id skip this check.
                if (cred.Application_Id != null && !UserContext.Current.CanPerformTask(BuildMasterSecuredTask.ManageCredentialsOnApplication, applicationId: cred.Application_Id))
                {
                    //they don't have permission to modify this credential, do not display it
                    continue;
                }

                // A credential that failed to load has no type, so it is hidden whenever a type
                // filter is set.
                if (this.Type != null && this.Type != obj?.GetType())
                    continue;

                // On an application page, only credentials whose application id matches the
                // effective filter are kept, so the Application and Global tabs show different
                // sets.
                if (!this.ApplicationId.IsGlobal && (ApplicationId)cred.Application_Id != appIdFilter)
                    continue;

                // On the global page, a filter left at the global value keeps every application; a
                // chosen application narrows the list to that application.
                if (this.ApplicationId.IsGlobal && !appIdFilter.IsGlobal && (ApplicationId)cred.Application_Id != appIdFilter)
                    continue;

                // This permission decides both whether the name links to the edit dialog and
                // whether the delete button is visible.
                bool canManageCreds = UserContext.Current.CanPerformTask(
                    BuildMasterSecuredTask.ManageCredentialsOnInfrastructure,
                    applicationId: cred.Application_Id,
                    environmentId: cred.Environment_Id);

                var row = new StyledTableRow();

                // Credentials without an application get a "global::" prefix so they stand out
                // among application-scoped ones.
                string name = cred.Application_Id != null ? cred.Credential_Name : "global::" + cred.Credential_Name; 

                // The name cell has a fixed precedence: load error, then legacy resource
                // credential (opens the conversion dialog whatever canManageCreds says), then edit
                // link, then plain text.
                if (loadError != null)
                {
                    var errorBlock = new InfoBlock(name) { BlockType = InfoBlockType.Error };
                    errorBlock.Attributes.Add("title", loadError);
                    row.AddCell(errorBlock);
                }
                else if (obj is ResourceCredentials)
                {
                    var legacyBlock = new InfoBlock(new ModalHyperLink(ConvertLegacyResourceCredentialPage.BuildUrl(cred.Credential_Id), name) { UpdateOnClose = tblContent })
                    {
                        BlockType = InfoBlockType.Secondary,
                        Solid = false
                    };
                    legacyBlock.Attributes.Add("title", "legacy resource credential");
                    row.AddCell(legacyBlock);
                }
                else if (canManageCreds)
                {
                    row.AddCell(
                        new ModalHyperLink(EditSecureCredentialsPage.BuildUrl(cred.Credential_Id), name) { UpdateOnClose = tblContent }
                    );
                }
                else
                {
                    row.AddCell(name);
                }

                // The type column shows the credential class's display name, or "-" when the
                // object did not load or has none.
                row.AddCell(obj?.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? "-");
                var desc = obj?.GetDescription();
                if (desc != null)
                    row.AddCell(
                        new LiteralHtml(desc.ToHtml())
                    );
                else
                    row.AddCell();

                var functionUsageIndicator = (bool)cred.AllowFunctionAccess_Indicator
                    ? new InfoBlock("Allowed") { BlockType = InfoBlockType.Secondary, Solid = false}
                    : new InfoBlock("Prevented") { BlockType = InfoBlockType.Warning, Solid = false };
                row.AddCell(functionUsageIndicator);

                // Scope reads "application" on an application page, links to the owning
                // application on the global page, and reads "global" for credentials without an
                // application.
                ISimpleControl appSource = cred.Application_Id != null ? !this.ApplicationId.IsGlobal ? (ISimpleControl)new I("application") : new A(ApplicationOverviewPage.BuildUrl(cred.Application_Id.Value), cred.Application_Name) : new I("global");

                row.AddCell(
                    appSource,
                    new I(cred.Environment_Id != null ? " (" + cred.Environment_Name + ")" : "")
                );


                // The button is hidden without manage rights, and DeleteSecureCredential checks
                // the same privilege again on the server.
                row.AddCell(
                    new ActionButtonContainer(
                        new SmallDeleteActionButton(
                            ActionHandlerDirective.Create<int>(DeleteSecureCredential, cred.Credential_Id),
                            "Are you sure you want to delete this secure credential\n\nThis may cause errors in scripts or other things that use this credential."
                        )
                        {
                            UpdateOnClose = tblContent,
                            Visible = canManageCreds
                        }
                    )
                );

                tblContent.Rows.Add(row);
            }


            // The header row counts as one, so a count of one means no credential passed the
            // filters.
            if (tblContent.Rows.Count == 1)
                tblContent.Rows.Add(new StyledTableRow(new StyledTableCell("There are no secure credentials that match the specified criteria.") { ColumnSpan = 5 }));

            // Filter keys match the query-string properties, so a selected value reloads the page
            // with Type or ApplicationIdFilter set.
            var filter = new SimpleFilter(tblContent)
            {
                {
                    "Type",
                    ddlType
                }
            };
            // The application selector is added to the filter only on the global page, matching
            // where it was filled.
            if (this.ApplicationId.IsGlobal)
                filter.Add("ApplicationIdFilter", appSelector);

            this.HeadContent.Add(filter);

            this.MainContent.Add(
                new BuildMasterBanner(
                    this.ApplicationId,
                    true,
                    this.Title,
                    new BannerSection("Application:", appSelector) { Visible = this.ApplicationId.IsGlobal },
                    new BannerSection("Type:", ddlType)
                ),
                new ContentContainer(
                    new ApplicationSettingsTabs(ApplicationSettingsTabs.SelectedTab.Credentials, this.ApplicationId) { Visible = !this.ApplicationId.IsGlobal },
                    InfoBox.Info(
                        "Secure credentials store information like username/passwords or tokens, and are used by ",
                        new A(ListSecureResourcesPage.BuildUrl(this.ApplicationId), "Secure Resources"),
                        " to provide access to secure resources. See our ",
                        PrivobexDocsLink.SecureCredentials("Resource Credential Documentation"),
                        " to learn more."
                    ),
                    new SolidTabs(
                        new Tab("Application", BuildUrl(this.ApplicationId), !this.Global),
                        new Tab("Global (Shared)", BuildUrl(this.ApplicationId, true), this.Global)
                    ) { Visible = !this.ApplicationId.IsGlobal },
                    tblContent,
                    new ActionButtonContainer(new OpenModalButtonLink(SelectSecureCredentialsTypePage.BuildUrl(appIdFilter), "Create Secure Credential") { UpdateOnClose = tblContent })
                    {
                        // Creating is offered only when the user may manage credentials for the
                        // effective filter's application.
                        Visible = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.ManageCredentialsOnInfrastructure, applicationId: (int?)appIdFilter)
                    }
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        [AjaxMethod]
        private static void DeleteSecureCredential(int id)
        {
            // An id that no longer exists is ignored. Privileges are checked against the stored
            // credential's own application and environment, not against anything sent by the
            // client.
            var cred = DB.Credentials_GetCredential(id);
            if (cred == null)
                return;
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageCredentialsOnInfrastructure, applicationId: cred.Application_Id, environmentId: cred.Environment_Id);
            DB.Credentials_DeleteCredential(id);
        }
    }
}
