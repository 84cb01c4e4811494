/*
 * Shows the infrastructure returned by the data layer as read-only JSON in a modal and lets the
 * user download the same data as a file. Rendering loads the infrastructure synchronously and puts
 * the model's string form into a JSON code editor, next to a Download button whose URL targets the
 * Ajax handler. The handler queries again asynchronously, writes into an in-memory buffer, rewinds
 * it and sends it under the name BuildMasterInfrastructure.json. Both the page and the handler
 * require the ManageInfrastructure task.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Infrastructure
{
    [PageTitle("Export Infrastructure")]
    [CanonicalUrl("/administration/infrastructure/export")]
    [ModalPage(Width = 600,Height = 500)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageInfrastructure)]
    internal sealed class ExportInfrastructurePage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ExportInfrastructurePage>();
        }
        protected override void CreateChildControls()
        {
            // This snapshot is taken when the page renders, and the download queries again, so the
            // two can differ if the infrastructure changes in between.
            var exportModel = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());

            this.MainContent.Add(
                new SimpleCodeEditor()
                {
                    Text = exportModel.ToString(),
                    Mode = "json",
                    Width = CssUnit.Percentage(100),
                    Height = 400,
                    ReadOnly = true,
                    DarkMode = UserConfig.DarkMode
                },
                new ActionButtonContainer(
                    new ButtonLink(Ajax.GetUrl(DownloadInfrastructureAsync), "Download"),
                    new CloseModalButtonLink()
                )
            );
        }
        /// <summary>
        /// The task requirement is declared on the handler as well, because the Download link calls
        /// it as a separate request.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.ManageInfrastructure)]
        private static async Task DownloadInfrastructureAsync(HttpContext context)
        {
            using (var buffer = new MemoryStream())
            {
                // leaveOpen is true so that disposing the writer flushes its text into the buffer
                // without closing the buffer, which is still read below.
                using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
                {
                    var exportModel = new AllInfrastructureJsonModel(await DB.Infrastructure_GetInfrastructureAsync());
                    exportModel.Write(writer, true);
                }

                // Writing leaves the position at the end; without rewinding, the transmit would
                // start there and send no bytes.
                buffer.Position = 0;
                await context.Response.TransmitStreamAsync(buffer, "BuildMasterInfrastructure.json", "application/json");
            }
        }
    }
}
