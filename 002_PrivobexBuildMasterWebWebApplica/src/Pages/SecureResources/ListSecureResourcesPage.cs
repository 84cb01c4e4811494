/*
 * Renders a filterable table of stored secure resources, with drop-downs for application, resource
 * type and credential, plus Ajax handlers for deleting a resource and creating a "Templates"
 * package source. CreateChildControls loads every secure resource row and deserializes its
 * configuration XML. It skips rows that the user's permissions or the active filters exclude, and
 * builds name, description, type, credential, scope and delete cells for the rest. The same
 * drop-down controls are registered with a SimpleFilter in the head content and also shown in the
 * banner. The application being filtered on comes from the filter argument, the Global flag or the
 * page's own ApplicationId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources
{
    [CanonicalUrl("/secure-resources")]
    [PageTitle("Secure Resources")]
    [AllowGlobalAccess]
    internal sealed class ListSecureResourcesPage : BuildMasterSimplePage, IApplicationHandler, IPrivilegesValidator
    {
        /// <summary>
        /// Passing global as true yields the URL used by the "Global (Shared)" tab further down.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId = default(ApplicationId), bool? global = null) => BuildUrlBase<ListSecureResourcesPage>(applicationId, Arg("Global", global));

        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationIdFilter { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string CredentialName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool Global { get; set; }
        /// <summary>
        /// Unlike the properties above, this carries no query-string attribute. When it is global,
        /// the page shows the application drop-down and the Scope column, and hides the application
        /// tabs.
        /// </summary>
        public ApplicationId ApplicationId { get; set; }

        protected override void CreateChildControls()
        {
            // An explicit filter wins. Otherwise the Global flag selects the global id, else the
            // page's own id is used. Example: filter global, Global false, ApplicationId 7 gives
            // 7.
            var applicationId = this.ApplicationIdFilter.IsGlobal ? (this.Global ? ApplicationId.Global : this.ApplicationId) : this.ApplicationIdFilter;

            var ddlApplicationId = new Select(new Option("any", ""));
            // Application choices exist only in the global view, limited to applications where the
            // user may configure secure resources.
            if (this.ApplicationId.IsGlobal)
            {
                ddlApplicationId.Controls.AddRange(ApplicationCache.GetApplications()
                    .Where(a => Web.Security.WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigureSecureResourcesInApplication, applicationId: a.Application_Id))
                    .Select(a => new Option(a.Application_Name, a.Application_Id.ToString()))
                );
            }

            var ddlType = new Select(
                new Option("any type", ""),
                ExtensionsManager.GetComponentsByBaseClass<SecureResource>().OrderBy(s => s.Name)
                    .Select(s => new Option(s.Name, s.ComponentTypeNameAndAssembly))
            );

            // The "(none)" value is turned into null by the credential check in the loop, so it
            // matches anonymous resources. Credentials with no application name are prefixed
            // "global::". Inside an application, only global credentials and that application's
            // own credentials are offered.
            var ddlCredentialName = new Select(
                new Option("any", ""),
                new Option("none (anonymous)", "(none)"),
                DB.Credentials_GetCredentials()
                    .Where(c => this.ApplicationId.IsGlobal || (c.Application_Id == null || c.Application_Id == this.ApplicationId))
                    .Select(s => (s.Application_Name == null ? "global::" : "") + s.Credential_Name)
                    .Select(s => new Option(s, s))
            );

            // The Scope header is hidden inside an application, matching the visibility of the
            // scope cell built for each row.
            var table = new StyledTable(new StyledTableHeaderRow("Name", "Description", "Type", "Credential", new StyledTableHeaderCell("Scope"){ Visible = this.ApplicationId.IsGlobal }, ""));
            foreach (var res in DB.SecureResources_GetSecureResources())
            {
                SecureResource resource = null;
                string deserializeError = null;
                try
                {
                    // A failure here does not abort the page; the message is kept and shown as the
                    // tooltip of an error block in the name cell.
                    resource = Persistence.DeserializeFromPersistedObjectXml<SecureResource>(res.Configuration_Xml, true);
                }
                catch (Exception ex)
                {
                    deserializeError = ex.Message;
                }

                // Application-scoped rows are dropped when the user lacks configure rights there;
                // rows with no application id always pass this check.
                if (res.Application_Id != null && !UserContext.Current.CanPerformTask(BuildMasterSecuredTask.ConfigureSecureResourcesInApplication, applicationId: res.Application_Id))
                    continue;

                // If deserialization failed, resource is null, so any type filter excludes the
                // row.
                if (this.Type != null && this.Type != resource?.GetType())
                    continue;

                // Inside an application, only rows whose application id equals the effective id
                // computed at the top of the method are kept.
                if (!this.ApplicationId.IsGlobal && res.Application_Id != applicationId)
                    continue;

                // In the global view, rows are narrowed only when a specific application is chosen
                // in the filter.
                if (this.ApplicationId.IsGlobal && !applicationId.IsGlobal && res.Application_Id != applicationId)
                    continue;

                // Apart from "(none)", the comparison is an exact, case-sensitive string
                // inequality against the stored credential name.
                if (this.CredentialName != null && AH.NullIf(this.CredentialName, "(none)") != res.Credential_Name)
                    continue;

                // This decides both whether the name becomes an edit link and whether the delete
                // button is visible.
                var canEdit = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.ManageSecureResources, applicationId: res.Application_Id);
                var row = new StyledTableRow();

                // Resources with no application id get the same "global::" prefix that global
                // credentials get in the drop-down.
                var fullName = res.Application_Id.HasValue ? res.SecureResource_Name : "global::" + res.SecureResource_Name;

                // A deserialization error takes precedence, so a broken resource shows an error
                // block rather than an edit link even when the user can edit.
                if (deserializeError != null)
                {
                    var errorBlock = new Privobex.Web.Controls.InfoBlock(fullName) { BlockType = Privobex.Web.Controls.InfoBlockType.Error };
                    errorBlock.Attributes.Add("title", deserializeError);
                    row.AddCell(errorBlock);
                }
                else if (canEdit)
                {
                    row.AddCell(new ModalHyperLink(EditSecureResourcePage.BuildUrl(res.SecureResource_Id), fullName) { UpdateOnClose = table });
                }
                else
                {
                    row.AddCell(fullName);
                }

                row.AddCell(res.SecureResource_Description ?? "");
                // Shows the type's DisplayName attribute, or "-" when deserialization failed or
                // the attribute is absent.
                row.AddCell(resource?.GetType()?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? "-");

                if (res.Credential_Name == null)
                {
                    row.AddCell(new Privobex.Web.Controls.SimpleHtml.I("anonymous"));
                }
                else
                {
                    // Resolves the credential among those visible from the resource's application
                    // context, matching the qualified name case-insensitively.
                    var securedCredential = Privobex.SDK.GetCredentials(new CredentialResolutionContext(res.Application_Id, null)).FirstOrDefault(c => res.Credential_Name.Equals(c.QualifiedName, StringComparison.OrdinalIgnoreCase));
                    // An unresolved credential is shown as an outlined error block that links to
                    // the resource editor rather than the credential editor.
                    if (securedCredential == null)
                    {
                        var notFoundBlock = new Privobex.Web.Controls.InfoBlock(new ModalHyperLink(EditSecureResourcePage.BuildUrl(res.SecureResource_Id), res.Credential_Name))
                        {
                            BlockType = Privobex.Web.Controls.InfoBlockType.Error,
                            Solid = false
                        };
                        notFoundBlock.Attributes.Add("title", "credential not found");
                        row.AddCell(notFoundBlock);
                    }
                    else
                    {
                        row.AddCell(new ModalHyperLink(EditSecureCredentialsPage.BuildUrl(securedCredential.Id), res.Credential_Name));
                    }
                }

                // The scope cell shows italic "global" or a link to the application's overview
                // page; its visibility follows the Scope header.
                row.AddCell(new StyledTableCell(res.Application_Id == null ? (object)new Privobex.Web.Controls.SimpleHtml.I("global") : new Privobex.Web.Controls.SimpleHtml.A(ApplicationOverviewPage.BuildUrl(res.Application_Id.Value), ApplicationCache.GetApplication(res.Application_Id)?.Application_Name)) { Visible = this.ApplicationId.IsGlobal });

                // When canEdit is false the delete button is hidden. After a delete, UpdateOnClose
                // reloads the table.
                row.AddCell(new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteSecureResource, res.SecureResource_Id), "Are you sure you want to delete this secure resource\n\nThis may cause errors in scripts or other things that use this resource") { UpdateOnClose = table, Visible = canEdit }));
                table.Rows.Add(row);
            }

            // A row count of one means only the header row was added; the placeholder spans five
            // columns.
            if (table.Rows.Count == 1)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no secure resources that match the specified criteria.") { ColumnSpan = 5 }));

            var filter = new SimpleFilter(table);
            filter.Add(nameof(Type), ddlType);
            filter.Add(nameof(CredentialName), ddlCredentialName);
            // The application filter is registered under the same condition that fills its options
            // and shows its banner section.
            if (this.ApplicationId.IsGlobal)
                filter.Add(nameof(ApplicationIdFilter), ddlApplicationId);
            this.HeadContent.Add(filter);

            this.MainContent.Add(
                new BuildMasterBanner(
                    this.ApplicationId,
                    true,
                    this.Title,
                    new BannerSection("Application:", ddlApplicationId) { Visible = this.ApplicationId.IsGlobal },
                    new BannerSection("Type:", ddlType),
                    new BannerSection("Uses Credential:", ddlCredentialName)
                ),
                new ContentContainer(
                    new ApplicationSettingsTabs(ApplicationSettingsTabs.SelectedTab.Resources, this.ApplicationId) { Visible = !this.ApplicationId.IsGlobal },
                    InfoBox.Info("Secure resources use ", new Privobex.Web.Controls.SimpleHtml.A(ListSecureCredentialsPage.BuildUrl(this.ApplicationId), "secure credentials"), " to provide access to external resources such as source system systems, package feeds, and container registries, and other instances of Fabrikam products. See the ", PrivobexDocsLink.SecureResources("Resource Credential Documentation"), " to learn more."),
                    new SolidTabs(
                        new Tab("Application", ListSecureResourcesPage.BuildUrl(this.ApplicationId), !this.Global),
                        new Tab("Global (Shared)", ListSecureResourcesPage.BuildUrl(this.ApplicationId, true), this.Global)
                    ) { Visible = !this.ApplicationId.IsGlobal },
                    new InfoBox(InfoBoxType.Warning, "There is no package source named \"Templates\". You won't be able to create templatized applications from Fabrikam's freely available template library, or use own internal templates.", new ActionButtonContainer(new ActionButtonLink(ActionHandlerDirective.CreateAsync(CreateTemplatesSource), "Create \"Templates\" Package Source") { RefreshOnClose = true })) {
                        // Shown only when the effective application is global and no package
                        // source is named "Templates" (case-insensitive); sources with null
                        // ResourceInfo never match.
                        Visible = applicationId.IsGlobal && !Privobex.SDK.GetPackageSources().Any(s => "Templates".Equals(s.ResourceInfo?.Name, StringComparison.OrdinalIgnoreCase))
                    },
                    table,
                    new ActionButtonContainer(new OpenModalButtonLink(SelectSecureResourceTypePage.BuildUrl(applicationId), "Create Secure Resource") { UpdateOnClose = table }) { 
                        // Permission is checked against the page's own ApplicationId, while the
                        // modal URL above uses the effective applicationId.
                        Visible = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.ManageSecureResources, applicationId: this.ApplicationId) 
                    }
                )
            );
        }

        [Privobex.Web.Handlers.AjaxMethod]
        private static async Task CreateTemplatesSource()
        {
            // The triggering button sets RefreshOnClose, so the page reloads and the "Templates"
            // warning is evaluated again.
            await Packages.ProGetClient.EnsureTemplatesSourceAsync();
        }
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeleteSecureResource(int id) => DB.SecureResources_DeleteSecureResource(id);

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
