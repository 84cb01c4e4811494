/*
 * Modal page that pins one configuration file of a release to a chosen version or to the latest
 * one. It lists the file's versions newest first, preselects the version the release already
 * records for that file, and on save stores the selection for the release and closes.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using PageFreeModalPage = Privobex.Web.PageFree.ModalPageAttribute;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [PageFreeModalPage(MinimumWidth = 450, MinimumHeight = 300)]
    [CanonicalUrl("/releases/set-configuration-file-version")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageReleases)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageFiles)]
    internal sealed class SetReleaseConfigurationFileVersion : ReleasePage
    {
        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }

        public static string BuildUrl(int releaseId, int configurationFileId)
        {
            return HttpArgumentProvider.BuildUrl<SetReleaseConfigurationFileVersion>(Arg("ReleaseId", releaseId), Arg("ConfigurationFileId", configurationFileId));
        }

        protected override void CreateChildControls()
        {
            var r = this.ReleaseModel.Release;

            this.Title = "Set Release " + r.Release_Name + " Configuration File";

            var configurationFile = DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, YNIndicator.Yes);

            // Each entry's key is the version number as text and its label adds the creation time;
            // for example, version 3 gives key "3" and a label of "3: " followed by the UTC date
            // formatted with seconds.
            var versions = configurationFile.ConfigurationFileVersions_Combined.OrderByDescending(v => v.Version_Number)
                .Select(
                    v =>
                        new KeyValuePair<string, string>(v.Version_Number.ToString(),
                        v.Version_Number.ToString() + ": " + WUtil.FormatUtcDateTime(v.Version_CreatedOn_Date,
                            DateTimeFormat.DateTimeSeconds))).ToList();

            var ddlVersion = new SelectList
            {
                ID = "ddlVersion1"
            };

            // The first option has an empty value, standing for the latest version.
            ddlVersion.Items.Add(new SelectListItem("Use latest version", string.Empty));
            ddlVersion.Items.AddRange(versions.Select(v => new SelectListItem(v.Value, v.Key)));

            // When the release already has an entry for this file, its version number selects the
            // matching option; otherwise the selection is left unchanged.
            var releaseConfigurationFile = this.ReleaseModel.ReleaseConfigurationFiles.FirstOrDefault(rcf => rcf.ConfigurationFile_Id == this.ConfigurationFileId);
            if (releaseConfigurationFile != null)
                ddlVersion.SelectedValue = releaseConfigurationFile.Version_Number.ToString();

            var btnSave = new PostBackButtonLink { InnerText = "Save " };
            btnSave.Click = () =>
            {
                // The selected value is parsed with AH.ParseInt and saved against the release's
                // application id and release number.
                DB.Releases_SetConfigurationFileVersion(r.Application_Id, r.Release_Number, this.ConfigurationFileId, AH.ParseInt(ddlVersion.SelectedValue));
                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new SlimFormField("Configuration file version:", ddlVersion),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
