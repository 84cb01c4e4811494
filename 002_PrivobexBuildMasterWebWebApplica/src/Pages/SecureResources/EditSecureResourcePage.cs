/*
 * Shows a modal form that creates a new secure resource or edits an existing one, and saves it as
 * serialized configuration. When an id is given, the stored row supplies the name, description,
 * application and credential, and its XML is deserialized into an instance whose runtime type
 * drives the form. Otherwise the type comes from the query string. Credential choices are limited
 * to those the resource type declares compatible, and a type-specific editor is bound to the
 * instance. On save the editor writes back into that instance, the row is created or updated, and
 * the page either redirects to a local return URL or closes the modal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources
{
    [PageTitle("Create Secure Resource")]
    [CanonicalUrl("/secure-resources/edit")]
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageCredentialsAll)]
    internal sealed class EditSecureResourcePage : BuildMasterSimplePage, Web.Security.ISecuredByApplicationShim
    {
        [QueryStringArgument(IsOptional = true)]
        public int? SecureResourceId { get; set; }
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        /// <summary>
        /// Gives the application-scoped security check the application id as the nullable int the
        /// shim interface expects.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        /// <summary>
        /// Edit URL: only the id is needed, because type and application are read from the stored
        /// row.
        /// </summary>
        public static string BuildUrl(int secureResourceId) => BuildUrlBase<EditSecureResourcePage>(Arg("SecureResourceId", secureResourceId));
        /// <summary>
        /// Create URL: the type is required, and the return URL is optional.
        /// </summary>
        public static string BuildUrl(Type type, ApplicationId applicationId, string returnUrl = null) => BuildUrlBase<EditSecureResourcePage>(Arg("Type", type), Arg("ApplicationId", applicationId), Arg("ReturnUrl", returnUrl));

        private static bool IsLocalPath(string url)
        {
            return url != null
                && url.StartsWith("/", StringComparison.Ordinal)
                && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'));
        }

        protected override void CreateChildControls()
        {
            Privobex.BuildMaster.Data.Tables.SecureResources dbResource = null;

            if (SecureResourceId != null)
            {
                dbResource = DB.SecureResources_GetSecureResource(SecureResourceId.Value);
                // A stale or unknown id closes the modal instead of showing an empty form.
                if (dbResource == null)
                {
                    this.CloseModalWindow(navigateOnClose: true);
                    return;
                }

                this.Title = "Edit " + dbResource.SecureResource_Name + " Secure Resource";
                // Replaces the query-string application with the stored one, so credential
                // resolution, the credentials link and the non-global save path all use the
                // resource's own application.
                this.ApplicationId = dbResource.Application_Id;
            }

            // Null when creating. When editing, the deserialized object's runtime type wins over
            // the Type argument.
            var instance = (dbResource == null) ? null : Persistence.DeserializeFromPersistedObjectXml<SecureResource>(dbResource.Configuration_Xml, true);
            var resourceType = instance?.GetType() ?? this.Type;
            // Neither an id nor a type was supplied, so there is nothing to edit.
            if (resourceType == null)
            {
                this.CloseModalWindow(navigateOnClose: true);
                return;
            }

            // For example, a DisplayName of "Git Repository" produces the placeholder "e.g.
            // MyGitRepository"; without the attribute, the class name is used.
            var typeName = resourceType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? resourceType.Name;

            var txtName = new AhTextInput
            {
                Placeholder = "e.g. My" + typeName.Replace(" ", ""),
                Required = true,
                Value = dbResource?.SecureResource_Name,
                ServerValidate = CommonNameValidator.ValidateSecureResource
            };

            var txtDescription = new AhTextArea
            {
                Placeholder = "how to use the resource, how it might differ from others of same type, etc.",
                Value = dbResource?.SecureResource_Description,
                Rows = 4
            };

            var ddlApplications = new Select();
            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageCredentialsAll))
            {
                // only users with global permissions may make the resource global
                ddlApplications.Items.Add(new Option("(global)", ""));
            }

            // Lists only the applications in which the user holds the credentials task.
            ddlApplications.Items.AddRange(
                 from a in ApplicationCache.GetApplications(throwIfMissing: false)
                 where WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageCredentialsAll, applicationId: a.Application_Id)
                 select new Option(a.Application_Name, a.Application_Id.ToString())
             );
            // Preselects the stored application, or else the requested one. A null result leaves
            // nothing selected.
            ddlApplications.SelectedValue = (dbResource?.Application_Id ?? (int?)this.ApplicationId)?.ToString();

            var cmd = this.ApplicationId;
            IEnumerable<SDK.CredentialsInfo> creds = SDK.GetCredentials(new CredentialResolutionContext(cmd));

            // Skips legacy-typed credentials. For a new resource, the compatible types come from a
            // throwaway instance of the resource type, created again for each credential.
            var credEntries = from i in creds
                              where i.LegacyResourceCredentialTypeName == null
                              select new { info = i, types = (instance ?? (SecureResource)Activator.CreateInstance(resourceType)).CompatibleCredentials };

            // Keeps a credential when its type derives from or implements at least one compatible
            // type.
            var credentialsEntries = from a in credEntries
                                     where a.types.Any(t => t.IsAssignableFrom(a.info.InstanceType))
                                     select a;

            var ddlCredentials = new Select(from a in credentialsEntries
                                            select new Option(a.info.QualifiedName, a.info.QualifiedName));

            // The empty value means no credential; on save it is stored as null via NullIf.
            ddlCredentials.Items.Insert(0, new Option("(anonymous)", ""));
            ddlCredentials.SelectedValue = dbResource?.Credential_Name;

            // The callback reads the dropdown each time it is invoked, so the editor sees the
            // current selection rather than the initial one.
            var editor = SecureResourceEditor.GetEditor(resourceType, () => ddlCredentials.SelectedValue);
            if (instance != null)
            {
                editor.BindToInstance(instance);
            }
            editor.EditorContext = new CredentialResolutionContext(this.ApplicationId);

            var btnSave = new PostBackButtonLink(
                "Save Resource",
                () =>
                {
                    // Users with the global task choose freely, including global through the empty
                    // option. All other users are pinned to this page's application.
                    int? applicationId = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageCredentialsAll)
                        ? AH.ParseInt(ddlApplications.SelectedValue)
                        : this.ApplicationId.Id;

                    // Reuses the loaded instance, so properties the editor does not write keep
                    // their stored values.
                    var resource = instance ?? (SecureResource)Activator.CreateInstance(resourceType);
                    editor.WriteToInstance(resource);

                    // A null SecureResource_Id creates a new row; otherwise the existing row is
                    // updated.
                    DB.SecureResources_CreateOrUpdateSecureResource(
                        SecureResource_Name: txtName.Value,
                        SecureResource_Description: AH.NullIf(txtDescription.Value, ""),
                        Application_Id: applicationId,
                        Configuration_Xml: Persistence.SerializeToPersistedObjectXml(resource),
                        Credential_Name: AH.NullIf(ddlCredentials.SelectedValue, ""),
                        SecureResource_Id: this.SecureResourceId
                    );

                    // Only a local path is followed; any other value falls back to closing the
                    // modal.
                    if (IsLocalPath(this.ReturnUrl))
                    {
                        this.RedirectAndCompleteRequest(this.ReturnUrl);
                    }
                    else
                    {
                        this.CloseModalWindow(navigateOnClose: false);
                    }
                }
            );

            // The "create..." link passes a return URL pointing back to this page, as create or
            // edit, so the user returns here after adding credentials.
            this.MainContent.Add(

                new SlimFormField("Type:", typeName),
                new SlimFormField("Name:", txtName),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Use in application:", ddlApplications),
                editor.EditorControl,
                new SlimFormField(
                    "Credentials:",
                    new Div(ddlCredentials) { Style = "width: 80%; display: inline-block;" },
                    " ",
                    new A(SelectSecureCredentialsTypePage.BuildUrl(this.ApplicationId, resourceType, this.ReturnUrl ?? (this.SecureResourceId == null ? BuildUrl(resourceType, this.ApplicationId) : BuildUrl(this.SecureResourceId.Value))), "create...")
                ),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
