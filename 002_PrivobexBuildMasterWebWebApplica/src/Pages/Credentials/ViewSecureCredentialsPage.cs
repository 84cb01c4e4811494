/*
 * Shows one stored secure credential read-only in a modal. It loads the row by id, checks view
 * rights for that credential's application and environment, and rebuilds the credential object
 * from its persisted XML. Each persistent property is then rendered as a label and text row,
 * followed by an Edit button and a close button. Secure strings are unprotected and byte arrays
 * decoded as UTF-8, so the values appear as plain text.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Credentials;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials
{
    [PageTitle("View Secure Credential")]
    [ModalPage]
    [CanonicalUrl("/secure-credentials/view")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageSecureCredentials_Card)]
    internal sealed class ViewSecureCredentialsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int CredentialId { get; set; }

        public static string BuildUrl(int credentialId)
        {
            return BuildUrlBase<ViewSecureCredentialsPage>(Arg(nameof(CredentialId), credentialId));
        }

        protected override void CreateChildControls()
        {
            // CredentialId is a required query argument, unlike the optional ones on the
            // type-selection page.
            var credential = DB.Credentials_GetCredential(CredentialId);

            // Rights are checked against this credential's own application and environment. On
            // failure the modal closes and the parent reloads instead of showing an error.
            if (!UserContextExtensions.CanPerformTask(UserContext.Current, BuildMasterSecuredTask.ViewSecureCredentials_Card, null, credential.Application_Id, credential.Environment_Id))
            {
                this.CloseModalWindow(reloadParent: true);
                return;
            }

            var secureCred = Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(credential.Configuration_Xml, true);

            // The type row is null when the credentials class has no DisplayNameAttribute.
            var fields = new List<(string Name, string Value)>()
            {
                ("Credential name", credential.Credential_Name),
                ("Credential type", secureCred.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName)
            };

            foreach (var property in Persistence.GetPersistentProperties(secureCred.GetType(), false))
            {
                var value = property.GetValue(secureCred);
                string text;
                // Null becomes an empty string. A byte array such as {0x68, 0x69} decodes as UTF-8
                // to "hi". Any other value uses its ToString.
                if (value == null)
                    text = string.Empty;
                else if (value is SecureString ss)
                    text = ss.Unprotect();
                else if (value is byte[] bytes)
                    text = PrivobexLib.UTF8Encoding.GetString(bytes);
                else
                    text = value.ToString();

                // Without a DisplayNameAttribute, the raw property name is used as the label.
                var name = property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name;

                fields.Add((name, text));
            }

            // Each field becomes one table row labelled "Name:". The Edit button uses the id-only
            // BuildUrl overload.
            this.MainContent.Add(
                new StyledTable(fields.Select(fld => new StyledTableRow(new SlimFormField(fld.Name + ":", fld.Value)))),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(EditSecureCredentialsPage.BuildUrl(this.CredentialId), "Edit Credential")
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
