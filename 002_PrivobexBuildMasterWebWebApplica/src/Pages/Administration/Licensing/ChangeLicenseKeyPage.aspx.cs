/*
 * Modal form for editing the stored license key. On Save, the trimmed input replaces the key only
 * if it differs from the current one. A change also blanks the activation code and invalidates the
 * configuration, user context and licensing caches, so later reads see the new key. The window
 * closes whether or not anything changed.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing
{
    [Privobex.Web.PageFree.ModalPage(MinimumHeight = 480, MinimumWidth = 640)]
    [CanonicalUrl("/administration/licensing/change-license-key")]
    [LicenseNotRequired]
    [Privobex.Web.PageFree.PageTitle("Change License Key")]
    [Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.ManageSecurity)]
    internal sealed class ChangeLicenseKeyPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangeLicenseKeyPage>();

        protected override void CreateChildControls()
        {
            // Prefilled with the current key. Required and MaxLength 200 bound what can be posted.
            var txtLicenseKey = new AhTextInput
            {
                Value = BuildMasterConfig.Licensing.Key,
                Required = true,
                MaxLength = 200
            };

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                    {
                        // Trimming first means an input of " ABC " matches a stored "ABC" and
                        // counts as no change.
                        string key = txtLicenseKey.Value.Trim();
                        if (key != BuildMasterConfig.Licensing.Key)
                        {
                            BuildMasterConfig.Licensing.Key = key;
                            // Blanking the code means the new key has to be activated again.
                            BuildMasterConfig.Licensing.ActivationCode = string.Empty;
                            // Caches are cleared only after both values are written, so anything
                            // reloading them picks up the new key and the empty code.
                            BuildMasterConfig.InvalidateCache();
                            WebUserContext.InvalidateCache();
                            Privobex.BuildMaster.Licensing.LicensingInformation.InvalidateCache();
                        }
                        this.CloseModalWindow();
                    }
            };

            this.MainContent.Add(
                InfoBox.Info(new P("Setting an incorrect or invalid license key will immediately deactivate most functionality within BuildMaster. You can access your current license keys or request a new one at ", new A("portal.example") { Href = "https://portal.example/?utm_source=BuildMaster&utm_medium=product&utm_content=license&utm_campaign=BuildMaster6", Target = "_blank" }, ".")),
                new SlimFormField("License key:", txtLicenseKey),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
