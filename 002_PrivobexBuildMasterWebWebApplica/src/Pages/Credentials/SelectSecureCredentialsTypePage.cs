/*
 * Lists the secure-credential types a user can create, optionally narrowed to those a given
 * resource type accepts, and leads to the editor for the chosen type. CreateChildControls queries
 * extension components, pairs each with its editor URL, and redirects straight there when exactly
 * one option remains. Otherwise it renders a pick list, a link to the legacy credential page and a
 * close button. BuildUrl writes the query string that fills the three optional properties.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Credentials;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials
{
    [ModalPage]
    [CanonicalUrl("/secure-credentials/select-type")]
    [PageTitle("Select Secure Credentials Type")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageSecureCredentials_Card)]
    internal sealed class SelectSecureCredentialsTypePage : BuildMasterSimplePage
    {
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type ResourceType { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        /// <summary>
        /// The argument names match the property names, which is how the page's query-string
        /// properties get their values back.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, Type resourceType = null, string returnUrl = null)
        {
            return HttpArgumentProvider.BuildUrl<SelectSecureCredentialsTypePage>(
                Arg("ApplicationId", applicationId),
                Arg("ResourceType", resourceType),
                Arg("ReturnUrl", returnUrl)
            );
        }

        protected override void CreateChildControls()
        {
            // ResourceCredentials subtypes are dropped and reached only through the legacy link
            // below. When ResourceType is set, a fresh instance is created for each component, so
            // it needs a parameterless constructor and must cast to SecureResource. A type is kept
            // when any of its CompatibleCredentials is assignable from it. PrivateKeyCredentials
            // goes to CreatePrivateKeyPage, which is given no ReturnUrl.
            var options = ExtensionsManager
                .GetComponentsByBaseClass<SecureCredentials>()
                .Where(component => !typeof(ResourceCredentials).IsAssignableFrom(component.ComponentType))
                .Select(component => (component, resource: this.ResourceType == null ? null : (SecureResource)Activator.CreateInstance(this.ResourceType)))
                .Where(a => a.resource == null || a.resource.CompatibleCredentials.Any(t => t.IsAssignableFrom(a.component.ComponentType)))
                .Select(a =>
                    (component: a.component,
                    url: a.component.ComponentType == typeof(PrivateKeyCredentials) ? CreatePrivateKeyPage.BuildUrl(this.ApplicationId) : EditSecureCredentialsPage.BuildUrl(a.component.ComponentType, this.ApplicationId, this.ReturnUrl))
                )
                .ToList();

            // If the resource accepts exactly one credential type, the pick list is skipped. Zero
            // options fall to the else branch and show an empty list.
            if (options.Count == 1)
            {
                this.Context.Response.Redirect(options[0].url);
            }
            else
            {
                // The legacy link passes only the application id, as a nullable int, and drops
                // ResourceType and ReturnUrl.
                this.MainContent.Add(
                    new PickList(options.Select(c => new PickListItem(c.url, c.component.Name, c.component.Description))),
                    new ActionButtonContainer
                    (
                        new LeftAlignedButtonContainer(
                            new A(SelectCredentialTypePage.BuildUrl((int?)this.ApplicationId), "Create Legacy Resource Credential...") { Class = "button grey" }
                        ),
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
