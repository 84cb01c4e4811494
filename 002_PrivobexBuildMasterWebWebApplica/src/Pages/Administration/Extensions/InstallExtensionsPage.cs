/*
 * Asks the user to confirm installing the comma-separated extension names from the query string.
 * On confirmation it starts the background updater and redirects to the status page.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Web.Hosting;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Documentation;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions
{
    [CanonicalUrl("/administration/extensions/install")]
    [PageTitle("Install Extensions")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageExtensions)]
    internal sealed class InstallExtensionsPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public string Extensions { get; set; }

        public static string BuildUrl(string extensions) 
            => HttpArgumentProvider.BuildUrl<InstallExtensionsPage>(Arg("Extensions",extensions));

        protected override void CreateChildControls()
        {
            // Splits on commas only, so surrounding spaces stay: "A, B" gives "A" and " B", and
            // the updater matches " B" against feed names as given, ignoring only case.
            var extensionsToInstall = this.Extensions.Split(',');
            var confirmation = new Div(
                InfoBox.Info("Installing or updating extensions will require a service and website restart, causing a short outage."),
                new P("Click ", new B("Install"), " below to install or update the following extensions:"),
                new Ul(extensionsToInstall.Select(e => new Li(e)))
            );

            var buttons = new ActionButtonContainer(
                new PostBackButtonLink("Install", () => {
                    // Current is set before the task starts, so the status page finds it on its
                    // first poll. The task is not awaited, so the redirect happens while downloads
                    // run.
                    ExtensionUpdater.Current = new ExtensionUpdater(extensionsToInstall);
                    Task.Run(ExtensionUpdater.Current.UpdateAsync);
                    this.RedirectAndCompleteRequest(InstallExtensionsStatusPage.BuildUrl());
                }),
                new CloseModalButtonLink()
            );

            this.MainContent.Add(confirmation, buttons);
        }
    }
}
