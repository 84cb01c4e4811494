/*
 * Shows a modal pick list of the registered credential types that derive from ResourceCredentials.
 * Each entry links to the edit page for that type and carries the application id and return URL.
 * An optional list of script aliases limits which types are offered, and the entries are sorted by
 * name.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials
{
    [ModalPage]
    [CanonicalUrl("/administration/credentials/select-type")]
    [PageTitle("Create Legacy Resource Credential Type")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageCredentialsOnInfrastructure)]
    internal sealed class SelectCredentialTypePage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string[] CredentialAliasFilter { get; set; }

        /// <summary>
        /// Query arguments left null are passed through as null, and the page treats each of them
        /// as optional.
        /// </summary>
        public static string BuildUrl(int? applicationId = null, int? environmentId = null, string returnUrl = null, string[] credentialAliasFilter = null)
        {
            return HttpArgumentProvider.BuildUrl<SelectCredentialTypePage>(
                Arg("ApplicationId", applicationId),
                Arg("EnvironmentId", environmentId),
                Arg("ReturnUrl", returnUrl),
                Arg("CredentialAliasFilter", credentialAliasFilter));
        }
        protected override void CreateChildControls()
        {
            // Only types assignable to ResourceCredentials are kept. Each one keeps its script
            // alias so the alias filter below can match against it.
            var resourceCredentials = ExtensionsManager.GetComponentsByBaseClass<SecureCredentials>()
                .Where(c => typeof(ResourceCredentials).IsAssignableFrom(c.ComponentType))
                .Select(
                    c => new
                    {
                        Url = EditCredentialPage.BuildUrl(componentType: c.ComponentType, applicationId: this.ApplicationId, returnUrl: this.ReturnUrl),
                        c.Name,
                        c.Description,
                        c.ComponentType.GetCustomAttribute<ScriptAliasAttribute>().Alias         
                    }
                );


            // When the alias filter is null, every type is kept. For example, a filter of ["A"]
            // keeps only the type whose alias is "A".
            resourceCredentials = resourceCredentials
                .Where(i => this.CredentialAliasFilter == null || this.CredentialAliasFilter.Contains(i.Alias))
                .OrderBy(i => i.Name);

            // Picking an item follows its edit URL, and the close button dismisses the modal
            // without choosing anything.
            this.MainContent.Add(
                new PickList(
                    from i in resourceCredentials
                    select new PickListItem(i.Url, i.Name, i.Description)
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
