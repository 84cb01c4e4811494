/*
 * Shows a modal form where the logged-in user edits their favorite applications, time zone and
 * dark-mode flag, all read from and written to UserConfig. Controls are pre-filled from the
 * current settings. The Save postback maps the chosen values back and then closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Users
{
#nullable enable
    [ModalPage]
    [CanonicalUrl("/users/preferences")]
    [PageTitle("User Preferences")]
    internal sealed class UserPreferencesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<UserPreferencesPage>();

        protected override void CreateChildControls()
        {
            // Keyed by application name because the tag box works with names and IDs are looked up
            // again on save; duplicate names make ToDictionary throw.
            var apps = DB.Applications_SearchApplications(null).ToDictionary(a => a.Application_Name, a => a.Application_Id);
            // A hash set makes the membership test per application constant-time when picking the
            // pre-selected tags.
            var selectedAppIds = UserConfig.FavoriteApplicationIds.ToHashSet();
            var txtApps = new TagTextBox(apps.Keys, apps.Where(p => selectedAppIds.Contains(p.Value)).Select(p => p.Key));

            var txtTimeZone = new AhTextInput
            {
                AutoCompleteValues = TimeZoneInfo.GetSystemTimeZones().Select(t => t.DisplayName),
                Placeholder = TimeZoneInfo.Local.DisplayName,
                Value = UserConfig.TimeZone?.DisplayName
            };

            var chkDarkMode = new AhCheckboxInput("Enabled")
            {
                Checked = UserConfig.DarkMode
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    // Tags that match no application name give GetValueOrDefault's 0 and are
                    // dropped by the > 0 filter. For example, "Web" with ID 7 is kept as 7, while
                    // a typed "xyz" is removed.
                    var appIds = txtApps.SelectedTags.Select(t => apps.GetValueOrDefault(t)).Where(i => i > 0);
                    UserConfig.FavoriteApplicationIds = appIds;
                    // The zone is matched by its exact trimmed display name; text matching no
                    // system zone stores null.
                    UserConfig.TimeZone = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(t => t.DisplayName == txtTimeZone.Value.Trim());
                    UserConfig.DarkMode = chkDarkMode.Checked;
                    // Runs only after all three settings are written, so the modal closes on saved
                    // values.
                    this.CloseModalWindow();
                }
            };

            this.MainContent.Add(
                new InfoBox(
                    new P("The settings on this page only apply to the currently logged-in user account, i.e. ", new B(WebUserContext.UserInfo.Name), ".")
                ),
                new SlimFormField("Favorite applications:", txtApps)
                {
                    HelpText = "Favorite applications will appear first in the application navigation dropdown."
                },
                new SlimFormField("Timezone:", txtTimeZone),
                new SlimFormField("Dark Mode (beta):", chkDarkMode),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Empty, since the page edits only the current user's own preferences.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
