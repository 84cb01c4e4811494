/*
 * Serves a modal page that offers the change script deployment tool for one application.
 * CreateChildControls loads the application to title the page. A postback from the Download button
 * redirects the response to the URL that ExportChangeScriptsHandler.BuildUrl builds for the same
 * application id.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts
{
    [ModalPage(Width = 625, Height = 400)]
    [ApplicationCanonicalUrl("/change-scripts/download-deployment-tool")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewChangeScripts)]
    internal sealed class DownloadChangeScriptPackagePage : ApplicationSimplePageBase
    {
        public static string BuildUrl(int applicationId) => BuildBaseUrl<DownloadChangeScriptPackagePage>(applicationId);

        protected override void CreateChildControls()
        {
            var applicationInfo = DB.Applications_GetApplication(this.ApplicationId, null);
            // First throws on an empty result, so an unknown application id fails while the
            // controls are built instead of producing an empty title.
            var application = applicationInfo.Applications_Extended.First();

            this.Title = "Download " + application.Application_Name + " Change Script Deployment Tool";

            // The redirect happens on postback, so the export URL is requested only when the
            // button is clicked.
            var btnDownload = new PostBackButtonLink("Download", () =>
            {
                this.Context.Response.Redirect(ExportChangeScriptsHandler.BuildUrl(this.ApplicationId));
            });

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, new P("The change script deployment tool is a self-contained program that you may use to execute change scripts without BuildMaster.")),
                new ActionButtonContainer(
                    btnDownload,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
