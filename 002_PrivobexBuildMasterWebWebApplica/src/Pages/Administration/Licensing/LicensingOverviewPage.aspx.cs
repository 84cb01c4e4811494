/*
 * Builds the licensing administration page. It reads the current licensing information once and
 * renders key details, per-property compliance, expiration, activation code and status, plus a
 * table of named users. Modal links open the change-key and auto-activate pages. Two async
 * actions, ClearNamedUsers and DeleteNamedUser, remove named users and refresh the table through
 * UpdateOnClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing
{
    [CanonicalUrl("/administration/licensing")]
    [LicenseNotRequired]
    [Privobex.Web.PageFree.PageTitle("Licensing Overview")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageSecurity)]
    internal sealed class LicensingOverviewPage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<LicensingOverviewPage>();
        }

        protected override void CreateChildControls()
        {
            var licenseInfo = LicensingInformation.Current;

            // The default text is kept when there is no key or the key has no expiry date.
            // Otherwise it becomes the short date form of ExpiresDate.
            var expiresDate = "never expires";
            if (licenseInfo.LicenseKey?.ExpiresDate != null)
            {
                expiresDate = licenseInfo.LicenseKey.ExpiresDate.Value.ToShortDateString();
            }

            // Materialized once because the list is read twice: Any drives the error banner and
            // Select builds one field per property.
            var licensableProperties = LicensingInformation.EnumerateLicensableProperties().ToList().AsReadOnly();

            // The table is the UpdateOnClose target of both the delete and clear actions.
            // IsIdRequired makes sure it renders with an ID they can target.
            var namedUsersTable = new StyledTable(new StyledTableHeaderRow("Name", "Last Accessed", ""))
            {
                ID = "RUBBISH",
                IsIdRequired = true
            };

            var users = DB.Context.Default.Security_GetNamedUsers();
            foreach (var user in users)
            {
                // Each row holds the name, the last access time and a delete button. The signed-in
                // user's own row gets an empty cell instead of the button.
                namedUsersTable.Rows.Add(new StyledTableRow(
                    user.User_Name,
                    new I(AH.CoalesceString(WUtil.FormatUtcDateTime(user?.LastAccessed_Date, DateTimeFormat.Local), "(never)")),
                    UserContext.Current.UserInfo.Name != user.User_Name ? (object)new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<string>(DeleteNamedUser, user.User_Name)) { UpdateOnClose = namedUsersTable }) : ""
                ));
            }

            this.MainContent.Add(
                new SimpleAdministrationBanner("Licensing & Activation"),
                new ContentContainer(
                    new InfoBox(new P("One or more license key restrictions are invalid for the current license, see the properties below for more information."))
                    {
                        BoxType = InfoBoxType.Error,
                        Visible = licensableProperties.Any(p => !p.Compliant)
                    },
                    new TwoColumnContainer(
                        new TitledContainer("License Key Details",
                            new Div(
                                new SlimFormField("License key:", AH.CoalesceString(BuildMasterConfig.Licensing.Key, "none"), " ", new ModalHyperLink(ChangeLicenseKeyPage.BuildUrl(), "[change]")),
                                new SlimFormField("License status:",
                                    new InfoBlock(licenseInfo.LicenseKeyStatusDescription)
                                    {
                                        Solid = false,
                                        BlockType = (licenseInfo.IsLicenseKeyValid && !licenseInfo.IsLicenseKeyExpired)
                                            ? InfoBlockType.Success
                                            : InfoBlockType.Error
                                    }
                                ),
                                new SlimFormField("License type:", GetLicenseType(licenseInfo.LicenseKey))
                                    .WithVisibility(licenseInfo.LicenseKey != null),
                                licensableProperties.Select(p => new SlimFormField("Licensed " + p.Name + ":",
                                        new InfoBlock(p.Description)
                                        {
                                            BlockType = (p.Compliant ? InfoBlockType.Success : InfoBlockType.Error),
                                            Solid = !p.Compliant
                                        }
                                    )),
                                new SlimFormField("Expiration:", expiresDate).WithVisibility(licenseInfo.LicenseKey != null),
                                new SlimFormField("Activation code:", new AhTextArea
                                {
                                    ReadOnly = true,
                                    Value = licenseInfo.ActivationCode,
                                    Rows = 5
                                }).WithVisibility(!string.IsNullOrWhiteSpace(licenseInfo.ActivationCode)),
                                new SlimFormField("Activation status:",
                                    new InfoBlock(licenseInfo.ActivationCodeStatusDescription)
                                    {
                                        Solid = false,
                                        BlockType = licenseInfo.IsActivationCodeValid ? InfoBlockType.Success : (licenseInfo.InActivationGracePeriod ? InfoBlockType.Warning : InfoBlockType.Error)
                                    },
                                    new InlineButtonContainer(" ", new ModalHyperLink(AutoActivatePage.BuildUrl(), "[activate]") { RefreshOnClose = true }) { Small = true }
                                     .WithVisibility(!licenseInfo.IsActivationCodeValid && licenseInfo.IsLicenseKeyValid && !licenseInfo.IsLicenseKeyExpired)
                                )
                            )
                        ),
                        new TitledContainer(new TitledContainerHeading("Named Users", new ActionHyperLink(ActionHandlerDirective.CreateAsync(ClearNamedUsers), "clear") { UpdateOnClose = namedUsersTable }), namedUsersTable)
                    )
                )
            );
        }

        /// <summary>
        /// Users are removed one at a time, each awaited in turn. If a removal fails, the users
        /// removed before it stay removed.
        /// </summary>
        [AjaxMethod]
        private static async Task ClearNamedUsers()
        {
            foreach (var user in await DB.Security_GetNamedUsersAsync())
            {
                await DB.Security_RemoveNamedUserAsync(user.User_Name);
            }
        }

        [AjaxMethod]
        private static Task DeleteNamedUser(string name)
        {
            return DB.Security_RemoveNamedUserAsync(name);
        }

        /// <summary>
        /// Returns "-" for a null key and "Unknown" for any license type not listed. The caller
        /// also hides this field when there is no key.
        /// </summary>
        private string GetLicenseType(BuildMasterLicenseKey key)
        {
            if (key == null)
                return "-";

            switch (key.LicenseType)
            {
                case BuildMasterLicenseType.Enterprise:
                    return "Enterprise";
                case BuildMasterLicenseType.EnterpriseTrial:
                    return "Enterprise Trial";
                case BuildMasterLicenseType.Free:
                    return "Free";
                default:
                    return "Unknown";
            }
        }
    }
}
