/*
 * Applies a template package to an existing application. It connects to the Templates package
 * source and offers each package found there as a name-and-version choice. On click it queues an
 * ImportApplicationExecution that merges the chosen package into the application, and the modal
 * closes onto the execution's progress page. When no source is configured, only an explanation and
 * a close button are shown.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    /// <summary>
    /// Applies an application template from the Templates package source to an existing
    /// application: an import of the template package merged into the application, run as a
    /// background execution.
    /// </summary>
    [PageTitle("Apply Application Template")]
    [CanonicalUrl("/apply-template")]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_Manage)]
    internal sealed class ApplyTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// The explicit interface member hands the same id to ISecuredByApplicationShim as a
        /// nullable int.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        public static string BuildUrl(ApplicationId applicationId) => HttpArgumentProvider.BuildUrl<ApplyTemplatePage>(Arg(nameof(ApplicationId), applicationId));

        protected override async Task CreateChildControlsAsync()
        {
            var application = ApplicationCache.GetApplication(this.ApplicationId);
            // A null client means no Templates package source is set up; the page then shows the
            // info box and stops.
            var client = await ProGetClient.TryCreateTemplatesSourceAsync();
            if (client == null)
            {
                this.MainContent.Add(
                    InfoBox.Info(
                        new P(
                            "You don't have a ",
                            new A(ListSecureResourcesPage.BuildUrl(), "Templates package source") { Target = "_top" },
                            " configured, so there are no application templates to apply."
                        )
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            var packages = await client.UpackFeed.SearchPackagesAsync(null);
            // Each option's value joins the name and version with "|", for example "web|1.2.0",
            // and the click handler splits it apart again.
            var ddlTemplate = new SelectList(packages.Select(p => new SelectListItem(p.FullName + " v" + p.Version, p.FullName + "|" + p.Version)));

            this.MainContent.Add(
                new SlimFormField("Application:", application?.Application_Name),
                new SlimFormField("Template:", ddlTemplate),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Apply Template",
                        Click = () =>
                        {
                            var parts = (ddlTemplate.SelectedValue ?? string.Empty).Split('|');
                            // A value that does not split into exactly two parts, or an
                            // application that was not found, makes the click do nothing.
                            if (parts.Length != 2 || application == null)
                                return;

                            // The import is given Merge as its overwrite behavior and told to
                            // create missing environments. It names the target application only
                            // through ApplicationName.
                            var execution = new ImportApplicationExecution
                            {
                                PackageSourceId = client.PackageSourceData.ResourceInfo.Id,
                                PackageName = parts[0],
                                PackageVersion = parts[1],
                                ApplicationName = application.Application_Name,
                                OverwriteBehavior = OverwriteBehavior.Merge,
                                CreateMissingEnvironments = true,
                                CreatedByUser = this.User.UserInfo
                            };

                            // The execution is stored as its serialized XML, with the service's
                            // high-availability mode passed as a YNIndicator. The returned id
                            // feeds the progress page URL below.
                            int executionId = DB.Executions_CreateManualExecution(
                                "Apply Template",
                                execution.SerializeToPersistedObjectXml(),
                                (YNIndicator)BuildMasterConfig.Service.HighAvailabilityMode
                            ).Value;

                            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
