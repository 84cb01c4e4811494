/*
 * Renders a modal that shows a pending status block and a Close button, then writes a
 * document-ready script call that hands the page's client script three values: the URL of the
 * server-side Activate callback, the manual activation page URL and the status block's ID.
 * Activate runs on the server when that URL is called. It fetches an activation code and stores
 * it, answering only true or false. The client script itself is added through
 * AddSideBySideResources.
 */
using System;
using System.Web;
using System.Web.UI;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using static Privobex.PrivobexLib.Util;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing
{
    [Privobex.Web.PageFree.ModalPage(Height = 200, MinimumWidth = 640)]
    [CanonicalUrl("/administration/licensing/activate")]
    [LicenseNotRequired]
    [Privobex.Web.PageFree.PageTitle("Activate BuildMaster")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageSecurity)]
    internal sealed class AutoActivatePage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AutoActivatePage>();

        protected override void CreateChildControls()
        {
            // The script finds this block through statusBlockID, which is read from
            // ctlInfoBlock.ID below, so the ID can change here without breaking the link.
            var ctlInfoBlock = new InfoBlock("Activating BuildMaster...") { BlockType = InfoBlockType.Pending, Solid = false, ID = "ctlStatusImg" };
            this.MainContent.Add(
                new P(ctlInfoBlock),
                new ActionButtonContainer(new CloseModalButtonLink() { InnerText = "Close" })
            );
            
            this.MainContent.Add(
                new RenderJQueryDocReadyDelegator((w) =>
                    {
                        // The written script has the form AutoActivatePage.Init({ activateUrl:
                        // ..., manualPage: ..., statusBlockID: ... }); with the object produced by
                        // WriteJson.
                        w.Write("AutoActivatePage.Init(");
                        JavaScript.WriteJson(w, new
                        {
                            activateUrl = DynamicHttpHandling.GetJavascriptDataUrl((Func<bool>)Activate),
                            manualPage = ManualActivationPage.BuildUrl(),
                            statusBlockID = ctlInfoBlock.ID
                        });
                        w.Write(");");
                    })
            );
        }

        [AjaxMethod]
        private static bool Activate()
        {
            // Any exception, whether from fetching or from storing the code, becomes false, so the
            // caller learns success or failure but never the reason.
            try
            {
                // The code obtained here is passed straight back to SetActivationCode, which
                // stores it.
                string activationCode = LicensingInformation.GetActivationCode();
                LicensingInformation.SetActivationCode(activationCode);

                return true;
            }
            catch
            {
                return false;
            }

        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new JavascriptResource("/pages/administration/licensing/autoactivatepage.cs.js"));
        }
    }
}
