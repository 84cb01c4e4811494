/*
 * Administration page for viewing and changing CEIP enrollment. The stored setting is an integer:
 * 1 means enrolled, -1 means disabled with the home-page notice hidden, and any other value (the
 * dropdown offers 0) means disabled with the notice shown. The dropdown is preset from the stored
 * value. Saving parses the chosen value, stores it, flags both the service and the web application
 * for restart, and redirects back to this page. The info box picks its colour and wording from the
 * stored value, so it reflects what was last saved.
 */
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ErrorLogs
{
    [PageTitle("Customer Experience & Improvement Program")]
    [CanonicalUrl("/administration/ceip")]
    [SecuredTaskRequired(BuildMasterSecuredTask.SetupServer)]
    internal sealed class CeipPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CeipPage>();

        protected override void CreateChildControls()
        {
            // Item values are the integer codes as strings, and the current setting's ToString()
            // preselects the matching item.
            var ddlCeip = new SelectList(
                new SelectListItem("Disabled (show opt-in notification on homepage)", "0"),
                new SelectListItem("Disabled (hide opt-in notification, no data collected)", "-1"),
                new SelectListItem("Enabled (data collected)", "1")
            )
            {
                SelectedValue = BuildMasterConfig.Diagnostics.CeipEnabled.ToString()
            };

            var btnSaveCeipSetting = new PostBackButtonLink(
                "Save CEIP Enrollment Setting",
                () =>
                {
                    // The parse only sees the three values offered above, so it cannot fail for a
                    // posted choice from this list.
                    int value = int.Parse(ddlCeip.SelectedValue);
                    BuildMasterConfig.Diagnostics.CeipEnabled = value;
                    // Both restart flags are set because the info box warns that the setting takes
                    // effect only after the web site and service restart.
                    BuildMasterConfig.Service.RestartRequested = true;
                    BuildMasterConfig.Web.RestartRequested = true;

                    // Redirecting after the save means a browser refresh reloads the page instead
                    // of reposting the form, and the info box re-renders from the new value.
                    this.RedirectAndCompleteRequest(CeipPage.BuildUrl());
                }
            );

            this.MainContent.Add(
                new SimpleAdministrationBanner("Customer Experience & Improvement"),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Log Messages", Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs.ErrorLogPage.BuildUrl()),
                        new Tab("Customer Experience & Improvement", BuildUrl(), true)
                    ),
                    CreateInfoBox(),
                    new SlimFormField("CEIP enrollment:", ddlCeip),
                    new ActionButtonContainer(
                        btnSaveCeipSetting
                    )
                )
            );
        }

        /// <summary>
        /// Builds the documentation anchor and opens it in a new tab. The default text is the
        /// program name, and the second info-box paragraph passes the address itself as the text.
        /// </summary>
        private static A buildLink(string text = "Customer Experience Improvement Program (CEIP)")
        {
            return new A("https://vendor.example/support/documentation/various/ceip/overview?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster6", text)
            {
                Target = "_blank"
            };
        }

        private static InfoBox CreateInfoBox()
        {
            InfoBoxType type;
            object[] children;
            // Example: 1 gives a green "enrolled" box, and -1 gives a neutral "not enrolled" box.
            // 0, or any other value, gives an error-styled box that also mentions the home-page
            // message.
            if (BuildMasterConfig.Diagnostics.CeipEnabled == 1)
            {
                type = InfoBoxType.Success;
                children = new object[]
                {
                    "This installation of ", SDK.ProductName, " is enrolled in the ", buildLink(), "."
                };
            }
            else if (BuildMasterConfig.Diagnostics.CeipEnabled == -1)
            {
                type = InfoBoxType.Standard;
                children = new object[]
                {
                    "This installation of ", SDK.ProductName, " is ", new B("not"), " enrolled in the ", buildLink(), "."
                };
            }
            else
            {
                type = InfoBoxType.Error;
                children = new object[]
                {
                    "This installation of ", SDK.ProductName, " is ", new B("not"), " enrolled in the ", buildLink(), " and a message will be shown on the ", SDK.ProductName, " home page."
                };
            }

            // Each branch's sentence parts are followed by a shared closing sentence, the
            // documentation paragraph and the restart note.
            return new InfoBox(
                new P(children, " You can change this setting below."),
                new P("For more information on what data is collected, how it is handled, and other frequently asked questions, visit the documentation on the Privobex website: ", buildLink("https://vendor.example/support/documentation/various/ceip/overview")),
                new P(new B("Note: "), "If this setting is changed, the web site and Windows service must be restarted in order to take effect.")
            )
            {
                BoxType = type
            };
        }
    }
}
