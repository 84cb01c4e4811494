/*
 * Shows the modal used when saving edits to a configuration file. It collects version notes and
 * the active releases the new version should apply to, then hands both back to the opening page
 * through CloseModalWindowWithArgs; the page itself writes nothing to the database. Modified
 * instance names arrive in the ModifiedInstances query-string argument and are listed with links
 * to their differences from the highest stored version. Both the file row and that version number
 * come from one lazily loaded lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [ModalPage(Width = 640, MinimumHeight = 400)]
    [CanonicalUrl("/applications/configuration-files/edit/save")]
    internal sealed class SaveConfigurationFilePage : BuildMasterSimplePage, Web.Security.ISecuredByApplicationShim, Web.Security.IPrivilegesValidator
    {
        private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;
        /// <summary>
        /// Highest stored version number of the file, or 0 when it has no versions.
        /// </summary>
        private readonly Lazy<int> getMaxVersion;

        public SaveConfigurationFilePage()
        {
            var getConfigInfo = new Lazy<ConfigurationFiles_GetConfigurationFile>(() => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, null));
            this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
            // DefaultIfEmpty(0) keeps Max from throwing on an empty sequence: stored versions 1, 2
            // and 5 give 5, and no versions give 0.
            this.getMaxVersion = new Lazy<int>(() => getConfigInfo.Value.ConfigurationFileVersions_Combined.Select(v => v.Version_Number).DefaultIfEmpty(0).Max());
        }

        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int ConfigurationFileId { get; set; }
        /// <summary>
        /// Optional list of instance names; null when the caller omits it.
        /// </summary>
        [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public string[] ModifiedInstances { get; set; }
        int? Web.Security.ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;

        public static string BuildUrl(int configurationFileId, string[] modifiedInstances = null)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<SaveConfigurationFilePage>(
                Arg(nameof(SaveConfigurationFilePage.ConfigurationFileId), configurationFileId),
                Arg(nameof(SaveConfigurationFilePage.ModifiedInstances), modifiedInstances)
            );
        }

        protected override void CreateChildControls()
        {
            var configFile = this.getConfigFile.Value;

            var maxVersion = this.getMaxVersion.Value;

            this.Title = "Save Changes to " + (configFile.ConfigurationFile_Name ?? configFile.FilePath_Text);

            var txtVersionNotes = new AhTextArea
            {
                Rows = 5,
                Placeholder = "none"
            };

            var lstReleases = new List<(string ReleaseNumber, AhCheckboxInput Checkbox)>();
            // Passes "Active" with this file's application id; each release returned gets one
            // checkbox, listed from highest Release_Sequence down.
            var releases = DB.Releases_GetReleasesSlim(configFile.Application_Id, "Active", null, null);
            foreach (var release in releases.OrderByDescending(r => r.Release_Sequence))
            {
                // Loads each release in full to find which version of this file it holds;
                // FirstOrDefault yields 0 when the release does not include the file.
                var latestVersionInstanceRelease = DB.Releases_GetRelease(release.Application_Id, release.Release_Number).ReleaseConfigurationFiles
                    .Where(f => f.ConfigurationFile_Id == this.ConfigurationFileId)
                    .Select(f => f.Version_Number)
                    .FirstOrDefault();

                // The box starts checked when the release already holds the latest version. For
                // example, with maxVersion 5, a release on version 5 is checked and one on version
                // 3 is not.
                lstReleases.Add(
                    (
                        ReleaseNumber: release.Release_Number,
                        Checkbox: new AhCheckboxInput(release.Release_Name)
                        {
                            Checked = latestVersionInstanceRelease == maxVersion
                        }
                    )
                );
            }

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                 {
                     // Reads the checkboxes at click time, after postback has applied the user's
                     // choices, keeping the descending sequence order.
                     var lstSelected = from r in lstReleases
                                       where r.Checkbox.Checked
                                       select r.ReleaseNumber;

                     // Returns the notes and the chosen release numbers as one comma-separated
                     // string, such as "2.1,2.0", or an empty string when none are checked.
                     this.CloseModalWindowWithArgs(new { VersionNotes = txtVersionNotes.Value, Releases = string.Join(",", lstSelected) });
                 }
            };

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new P("The following instances have been modified:"),
                    new Ul(
                        from i in this.ModifiedInstances ?? new string[0]
                        select new Li(
                            i + " ",
                            new PopupHyperlink
                            {
                                InnerText = "[view differences]",
                                Href = PendingDiffsPage.BuildUrl(this.ConfigurationFileId, i, maxVersion),
                                Visible = maxVersion > 0,
                                ScrollBars = true
                            }
                        )
                    )
                ),
                new SlimFormField("Version notes:", txtVersionNotes),
                new SlimFormField("Apply to releases:", from l in lstReleases select l.Checkbox)
                {
                    Visible = releases.Count() > 0
                },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        void Web.Security.IPrivilegesValidator.ValidatePrivileges() { }
    }
}
