/*
 * Modal that walks the user through activating by hand. It shows the raw license key and machine
 * UID in read-only inputs for copying, then takes a pasted activation code. On Save,
 * SetActivationCode stores the code and the window closes. If it throws, the window stays open and
 * a hidden error box is shown.
 */
using System.Web;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Licensing;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing
{
    [Privobex.Web.PageFree.ModalPage(MinimumHeight = 500, MinimumWidth = 660)]
    [CanonicalUrl("/administration/licensing/manual-activation")]
    [LicenseNotRequired]
    [Privobex.Web.PageFree.PageTitle("Manual Activation Required")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageSecurity)]
    internal sealed class ManualActivationPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManualActivationPage>();

        protected override void CreateChildControls()
        {
            // Required stops an empty submission, but the text is passed on exactly as entered,
            // without trimming.
            var txtActivationCode = new AhTextArea
            {
                Required = true,
                Placeholder = "Paste activation code here.",
                Rows = 4,
                Width = 400
            };

            // Starts hidden. The Save handler makes it visible when storing the code fails.
            var ctlInvalidCode = InfoBox.Error(new P("The activation code does not appear to be valid. If you are sure this is a valid code, please contact Privobex support."))
                .WithVisibility(false);

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                    {
                        // The window closes only after SetActivationCode returns. Any exception
                        // skips the close, so the user can correct the pasted text and try again.
                        try
                        {
                            LicensingInformation.SetActivationCode(txtActivationCode.Value);
                            this.CloseModalWindow();
                        }
                        catch
                        {
                            ctlInvalidCode.Visible = true;
                        }
                    }
            };

            this.MainContent.Add(
                ctlInvalidCode,
                InfoBox.Info(new P("There was a problem with automatic activation. Please follow the steps below to activate BuildMaster manually.")),
                new StyledTable(
                    new StyledTableRow(new StyledTableCell(new B("Step 1")) { Width = 70 }, new StyledTableCell("Log in to ", new A("portal.example") { Href = "https://portal.example/?utm_source=BuildMaster&utm_medium=product&utm_content=activation&utm_campaign=BuildMaster6", Target = "_blank" }, " and click the Manually Activate License Key button.")),
                    new StyledTableRow(new B("Step 2"), new StyledTableCell(
                        new P("Paste this license key into the license key field:"),
                        new Div(new LiteralHtml(string.Format("<input type=\"text\" style=\"width:300px;font-size:11px;\" value=\"{0}\" readonly=\"readonly\" onclick=\"$(this).select();\" />", HttpUtility.HtmlAttributeEncode(LicensingInformation.Current.RawLicenseKey))))
                        )),
                    new StyledTableRow(new B("Step 3"), new StyledTableCell(
                        new P("Paste this machine UID into the machine UID field:"),
                        new Div(new LiteralHtml(string.Format("<input type=\"text\" style=\"width:300px;font-size:11px;\" value=\"{0}\" readonly=\"readonly\" onclick=\"$(this).select();\" />", HttpUtility.HtmlAttributeEncode(LicenseValidator.MachineUID))))
                        )),
                    new StyledTableRow(new B("Step 4"), new StyledTableCell(
                        new P("Click the Get Activation Code button and paste the resulting code here:"),
                        new Div(txtActivationCode)
                        )),
                    new StyledTableRow(new B("Step 5"), new StyledTableCell(new P("Click the Save button to close this dialog."))
                )),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
