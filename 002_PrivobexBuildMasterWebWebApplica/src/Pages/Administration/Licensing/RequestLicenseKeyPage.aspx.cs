/*
 * Modal form that requests a new license key using an email address, full name and chosen edition.
 * On submit, the selected edition is parsed back to a license type and the key is requested. If
 * the returned key differs from the stored one, the key and a blank activation code are saved in
 * one transaction and the caches are invalidated. Any failure is logged and shown through a hidden
 * error box instead of closing the window.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Licensing;
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing
{
    [Privobex.Web.PageFree.ModalPage(MinimumHeight = 480, MinimumWidth = 640)]
    [CanonicalUrl("/administration/licensing/request-license-key")]
    [LicenseNotRequired]
    [Privobex.Web.PageFree.PageTitle("Request a License Key")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageSecurity)]
    internal sealed class RequestLicenseKeyPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RequestLicenseKeyPage>();

        protected override void CreateChildControls()
        {
            var errorInfo = new InfoBox(
                    InfoBoxType.Error,
                    new P("Unable to request a license key with the information provided.  Please verify your information is correct or request a key from ", new A("portal.example") { Href = "https://portal.example/?utm_source=otter&utm_medium=product&utm_campaign=otter3", Target = "_blank" }, ".")
                )
            {
                // Starts hidden. It is shown only by the catch block of the submit handler.
                Visible = false
            };

            var txtEmail = new AhTextInput { Required = true };
            var txtFullName = new AhTextInput { Required = true };
            // Option values are the enum names from ToString, which is exactly the text
            // Enum.TryParse reads back below.
            var ddlEdition = new SelectList(
                new SelectListItem("BuildMaster Express", BuildMasterLicenseType.Free.ToString()),
                new SelectListItem("BuildMaster Enterprise (30 Day Trial)", BuildMasterLicenseType.EnterpriseTrial.ToString())
            );


            var button = new PostBackButtonLink
            {
                InnerText = "Request a License Key",
                ClickAsync = async () =>
                    {
                        try
                        {
                            // An unparseable value throws, so it takes the same log-and-show-error
                            // path as a failed request.
                            if (!Enum.TryParse<BuildMasterLicenseType>(ddlEdition.SelectedValue, out var type))
                            {
                                throw new InvalidOperationException("Unknown License type");
                            }

                            // Both inputs are trimmed. The null-conditional passes null through
                            // unchanged when a field has no value.
                            var key = await LicensingInformation.RequestTrialKeyAsync(txtEmail.Value?.Trim(), txtFullName.Value?.Trim(), type);
                            // When the returned key equals the stored one, nothing is written or
                            // invalidated and the window simply closes.
                            if (key != BuildMasterConfig.Licensing.Key)
                            {

                                // Both settings are written inside one transaction. If either
                                // await throws, CommitTransaction is never reached and control
                                // jumps to the catch block.
                                using(var context = new DB.Context())
                                {
                                    context.BeginTransaction();
                                    await context.Configuration_SetValueAsync("Licensing.Key", key);
                                    await context.Configuration_SetValueAsync("Licensing.ActivationCode", string.Empty);
                                    context.CommitTransaction();
                                }

                                // Caches are invalidated only after the commit, so reloads see the
                                // new key and the cleared activation code.
                                BuildMasterConfig.InvalidateCache();
                                Privobex.BuildMaster.Web.Security.WebUserContext.InvalidateCache();
                                LicensingInformation.InvalidateCache();

                            }

                            this.CloseModalWindow();
                        }
                        catch(Exception ex)
                        {
                            // Logs the message and the full exception text under the "Licensing"
                            // category. It then reveals the error box and leaves the window open.
                            Logger.Log(MessageLevel.Error, ex.Message, "Licensing", ex.ToString());
                            errorInfo.Visible = true;
                        }
                    }
            };

            this.MainContent.Add(
                new InfoBox(
                    new P("This will request a new Otter Free or Enterprise (30 Day Trial) key to be used in Otter immediately.  You can also request a key from ", new A("portal.example") { Href = "https://portal.example/?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster7", Target = "_blank" }, ".")
                    { IsIdRequired = false },
                    new P("If you already have a license key, you can ", new A("enter a new license key here") { Href = ChangeLicenseKeyPage.BuildUrl() }, ".")
                    { IsIdRequired = false }
                ),
                errorInfo,
                new SlimFormField("Email Address:", txtEmail),
                new SlimFormField("Full Name:", txtFullName),
                new SlimFormField("License:", ddlEdition),
                new ActionButtonContainer(
                    button,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
