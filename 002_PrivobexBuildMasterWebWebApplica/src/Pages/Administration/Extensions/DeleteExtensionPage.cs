/*
 * Shows a modal confirmation for removing one installed extension, named in the query string, and
 * restarts the web application once the extension is removed. The confirm button's postback
 * handler does all the work. It looks the name up among the loaded extensions and deletes that
 * extension's file. It then starts a host shutdown, closes the modal and sends the opener to the
 * extensions overview.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using Privobex.BuildMaster.Extensibility;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions
{
    [ModalPage(MinimumWidth = 500, MinimumHeight = 250)]
    [CanonicalUrl("/administration/extensions/delete")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageExtensions)]
    internal sealed class DeleteExtensionPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public string ExtensionName { get; set; }

        public static string BuildUrl(string extensionName)
		{
            // Builds the page link, passing the name as the query-string argument that binds to
            // ExtensionName.
            return HttpArgumentProvider.BuildUrl<DeleteExtensionPage>(Arg(nameof(ExtensionName), extensionName));
		}

        protected override void CreateChildControls()
        {
            this.Title = "Delete " + this.ExtensionName + " Extension";

            var deleteButton = new PostBackButtonLink(
                "Delete Extension",
                () => 
                {
                    // Name matching ignores case, so a link for "myext" still finds an extension
                    // named "MyExt"; with no match no file is deleted, but the restart below still
                    // happens.
                    var extension = ExtensionsManager.GetExtensions().FirstOrDefault(e => e.Name.Equals(this.ExtensionName, StringComparison.OrdinalIgnoreCase));
                    if (extension != null)
                        File.Delete(extension.Path);

                    // Starts the hosting application's shutdown so the site restarts without the
                    // removed extension; the call only begins the shutdown, so closing the modal
                    // below still runs.
                    HostingEnvironment.InitiateShutdown();

                    this.CloseModalWindow(ExtensionsOverviewPage.BuildUrl());
                }
            );
            deleteButton.Classes.Add("button");
            deleteButton.Classes.Add("solid");
            deleteButton.Classes.Add("red");

            this.MainContent.Add(
                InfoBox.Warning(new P("Deleting an extension may break functionality; in addition, this will restart the site, causing a brief outage of the system.")),
                new ActionButtonContainer(
                    deleteButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
