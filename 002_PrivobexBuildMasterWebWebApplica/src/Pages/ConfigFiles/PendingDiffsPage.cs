/*
 * Shows a popup with the stored text of one configuration-file instance version and hands it to
 * the client script for display as pending changes. The version row is looked up lazily from the
 * three query string arguments. It supplies the application and environment ids used by the
 * security interfaces as well as the text. That text, the pre element's id and the instance name
 * are serialized into a call to BmPendingDiffsPage_Init that runs when the document is ready.
 */
using System;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using static Privobex.PrivobexLib.Util;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [CanonicalUrl("/applications/configuration-files/edit/compare-pending")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFile_View)]
    internal sealed class PendingDiffsPage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
    {
        private Lazy<ConfigurationFileVersions_Extended> getConfigVersion;
        public PendingDiffsPage()
        {
            // Deferred so the query string properties are bound before the lookup. First() throws
            // when no version matches the file, instance and number.
            this.getConfigVersion = new Lazy<ConfigurationFileVersions_Extended>(() => DB.ConfigurationFiles_GetConfigurationFileVersion(this.ConfigurationFileId, this.InstanceName, this.VersionNumber).First());
        }

        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }
        [QueryStringArgument]
        public string InstanceName { get; set; }
        [QueryStringArgument]
        public int VersionNumber { get; set; }
        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;
        /// <summary>
        /// Both security ids come from the same version row, so whichever is read first triggers
        /// the single lookup.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getConfigVersion.Value.Application_Id;
        int? ISecuredByEnvironment.EnvironmentId => this.getConfigVersion.Value.Environment_Id;

        public static string BuildUrl(int configurationFileId, string instanceName, int versionNumber)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<PendingDiffsPage>(
                Arg("ConfigurationFileId", configurationFileId),
                Arg("InstanceName", instanceName),
                Arg("VersionNumber", versionNumber)
            );
        }

        protected override void CreateChildControls()
        {
            // The page script is included together with the diff_match_patch library resource.
            this.IncludeClientResource(new JavascriptResource(typeof(PendingDiffsPage).GetResourcePath() + ".js", WebResources.diff_match_patch_js));
            this.IncludeClientResource(new StylesheetResource("/Resources/StyleSheets/ConfigFileDiffs.css"));

            // Empty container whose id is passed to the client script, which fills it.
            var ctlDiffs = new Pre()
            {
                ID = "ctlDiffs",
                Class = "diffs"
            };

            var configVersion = getConfigVersion.Value;

            this.Title = "Pending Changes for " + configVersion.Instance_Name;
            this.MainContent.Add(ctlDiffs);

            this.HeadContent.Add(
                new StyleBlock("body { background-color: #fff; margin: 5px; }"),
                new RenderJQueryDocReadyDelegator(w =>
                {
                    w.Write("BmPendingDiffsPage_Init(");
                    // A null File_Bytes is sent as empty text rather than null.
                    JavaScript.WriteJson(
                        w,
                        new
                        {
                            currentTextElementId = ctlDiffs.ID,
                            instanceName = this.InstanceName,
                            newText = PrivobexLib.UTF8Encoding.GetString(configVersion.File_Bytes ?? new byte[0])
                        }
                    );
                    w.Write(");");
                })
            );
            
        }
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new JavascriptResource("/pages/configfiles/pendingdiffspage.cs.js"));
        }
    }
}
