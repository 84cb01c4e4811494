/*
 * Renders a popup editor for one configuration file and serves two AJAX endpoints that it hands to
 * the client script. The page loads the file and all its instances once, keeps only the instances
 * the user may update, and passes each instance's current text and action URLs to a Knockout entry
 * point. SaveConfigFile takes edited texts posted as "i_<instance name>" form fields and keeps
 * only those whose lines differ from the latest stored version. It checks update rights per
 * environment, packs the changes into one XML document and writes them in a single database call.
 * RestoreConfigFileInstance re-saves one instance with its active flag set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.ClientResources;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Users;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [CanonicalUrl("/applications/configuration-files/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFile_Update)]
    internal sealed class EditConfigurationFilePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Both lazies read from one shared lookup built in the constructor, so the file row and
        /// its instances come from a single database call.
        /// </summary>
        private Lazy<ConfigurationFiles_Extended> getConfigFile;
        private Lazy<IEnumerable<ConfigurationFileInstances_Extended>> getInstances;

        public EditConfigurationFilePage()
        {
            // The query runs on the first .Value, not here, so ConfigurationFileId has already
            // been bound from the query string by then.
            var getConfigInfo = new Lazy<Data.DB.Outputs.ConfigurationFiles_GetConfigurationFile>(() => DB.ConfigurationFiles_GetConfigurationFile(ConfigurationFileId, Privobex.Data.YNIndicator.Yes));
            // First() throws if the lookup returns no file row for the id.
            this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
            this.getInstances = new Lazy<IEnumerable<ConfigurationFileInstances_Extended>>(() => getConfigInfo.Value.ConfigurationFileInstances_Extended);
        }

        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }

        /// <summary>
        /// The application id for the security shim comes from the loaded file row, so reading it
        /// triggers the shared lookup.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;

        public static string BuildUrl(int configurationFileId) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<EditConfigurationFilePage>(Arg("ConfigurationFileId", configurationFileId));

        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        protected override void CreateChildControls()
        {
            var configFile = this.getConfigFile.Value;
            // Drops instances the user cannot update in their application and environment, so
            // neither list sent to the client contains them. The query is deferred and runs each
            // time the lists below are enumerated.
            var instances = this.getInstances.Value.Where(
                i => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFile_Update, applicationId: i.Application_Id, environmentId: i.Environment_Id));

            this.Title = "Edit " + configFile.FilePath_Text;

            this.IncludeClientResource(PrivobexLibWebCR.ace);
            this.IncludeClientResource(PrivobexLibWebCR.ace_dark_theme);
            this.IncludeClientResource(PrivobexLibWebCR.inedojq_frameddialog);
            this.IncludeClientResource(WebResources.dp_util_js);

            var container = new KnockoutContainer(this)
            {
                EntryPoint = "BmInitializeEditConfigurationFilePage",
                InputArguments = new
                {
                    configurationFileId = this.ConfigurationFileId,
                    fileName = configFile.ConfigurationFile_Name,
                    fileLocation = configFile.FilePath_Text,
                    description = configFile.Description_Text,
                    configurationInstances = instances.Where(i => !i.Template_Indicator).Select(i => this.GetConfigInstance(i)),
                    templateInstances = instances.Where(i => i.Template_Indicator).Select(i => this.GetConfigInstance(i, isTemplate: true)),
                    getNewInstanceUrl = CreateOrEditConfigurationFileInstancePage.BuildUrl(this.ConfigurationFileId, false),
                    getNewTemplateUrl = CreateOrEditConfigurationFileInstancePage.BuildUrl(this.ConfigurationFileId, true),
                    getMigrateUrl = CreateOrEditConfigurationFilePage.BuildUrl(null, this.ConfigurationFileId),
                    getDiffUrl = SaveConfigurationFilePage.BuildUrl(this.ConfigurationFileId),
                    saveFileUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(SaveConfigFile),
                    deleteFileUrl = DeleteConfigurationFilePage.BuildUrl(this.ConfigurationFileId),
                    configurationFilesUrl = ConfigurationFileOverviewPage.BuildUrl(configFile.Application_Id),
                    restoreInstanceUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(RestoreConfigFileInstance),
                    darkMode = UserConfig.DarkMode
                }
            };

            this.MainContent.Add(container);

            this.IncludeClientResource(new StylesheetResource("/Resources/StyleSheets/ConfigFileEditor.css"));
            // The dark-mode stylesheet is included only when IsDarkModeEnabled is true, and the
            // ConfigFileEditor.css sheet is always included.
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(new StylesheetResource("/Resources/StyleSheets/ConfigFileEditor.DarkMode.css"));
            }
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void RestoreConfigFileInstance(HttpContext context)
        {
            int configFileId = int.Parse(context.Request.Form["configurationFileId"]);
            string instanceName = context.Request.Form["instanceName"];

            var restoreInstance = DB.ConfigurationFiles_GetConfigurationFile(configFileId, Privobex.Data.YNIndicator.Yes);
            // The instance name is matched case-insensitively, so "prod" finds "Prod".
            var instance = restoreInstance.ConfigurationFileInstances_Extended.FirstOrDefault(i => string.Equals(i.Instance_Name, instanceName, StringComparison.OrdinalIgnoreCase));
            if (instance == null)
                throw new InvalidOperationException("Configuration file instance not found");

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ConfigurationFile_Update, applicationId: instance.Application_Id, environmentId: instance.Environment_Id);

            // Writes back the instance's existing environment, template, transform and editor
            // values with activeIndicator set to true, so among these arguments only the active
            // flag changes.
            DB.ConfigurationFiles_UpdateConfigurationFileInstance(
                configurationFileId_Id: instance.ConfigurationFile_Id,
                instanceName: instance.Instance_Name,
                environmentId: instance.Environment_Id,
                activeIndicator: true,
                templateInstanceName: instance.Template_Instance_Name,
                transformTypeCode: instance.TransformType_Code,
                editorTypeCode: instance.EditorType_Code
            );
        }

        /// <summary>
        /// Builds the JSON shape the client uses for one instance. Stored bytes are decoded as
        /// UTF-8, and a null version gives empty text. The content type falls back from the
        /// transform type to the editor type to "T". For example, a null transform and editor "X"
        /// gives "X", while any template gives "T".
        /// </summary>
        private object GetConfigInstance(ConfigurationFileInstances_Extended instance, bool isTemplate = false)
        {
            var name = instance.Instance_Name;
            var text = PrivobexLib.UTF8Encoding.GetString(instance.LatestVersion_File_Bytes ?? new byte[0]);
            var updateUrl = CreateOrEditConfigurationFileInstancePage.BuildUrl(instance.ConfigurationFile_Id, instance.Instance_Name);
            var deleteUrl = DeleteConfigurationFileInstancePage.BuildUrl(instance.ConfigurationFile_Id, instance.Instance_Name);
            string contentTypeCode;
            if (!isTemplate)
                contentTypeCode = instance.TransformType_Code ?? instance.EditorType_Code ?? "T";
            else
                contentTypeCode = "T";

            var active = (bool)instance.Active_Indicator;
            var template = instance.Template_Instance_Name;
            var environment = instance.Environment_Name;
            return new { name, text, updateUrl, deleteUrl, contentTypeCode, active, template, environment };
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void SaveConfigFile(HttpContext context)
        {
            // Each posted "i_<name>" field holds the full new text of that instance. The "notes"
            // value becomes each version's notes, and "releases" is passed separately to the
            // database call.
            int configFileId = int.Parse(context.Request.Form["configFileId"]);
            string byAppNotes = context.Request.Form["notes"];
            var releases = context.Request.Form["releases"];

            var getConfigInfo = DB.ConfigurationFiles_GetConfigurationFile(configFileId, (Privobex.Data.YNIndicator)"Y");
            var configFile = getConfigInfo.ConfigurationFiles_Extended.First();

            // A bare "i_" key is skipped by the length test. For example, "i_Production" yields
            // Name "Production".
            var configVersions = from key in context.Request.Form.AllKeys
                                 where key.StartsWith("i_") && key.Length > 2
                                 select new
                                 {
                                     Name = key.Substring(2),
                                     Value = context.Request[key]
                                 };

            // The join uses the default string equality, so a posted name must match the stored
            // instance name exactly including case. Keys with no matching instance are dropped, as
            // are instances whose text is unchanged.
            var instancesToChange =
                from instance in getConfigInfo.ConfigurationFileInstances_Extended
                join version in configVersions on instance.Instance_Name equals version.Name
                where IsTextChanged(instance.LatestVersion_File_Bytes, version.Value)
                select new
                {
                    InstanceName = instance.Instance_Name,
                    EnvironmentId = instance.Environment_Id,
                    TextBytes = PrivobexLib.UTF8Encoding.GetBytes(version.Value)
                };

            var xml = new StringBuilder();

            bool anyChanges = false;

            // The XML has the form ConfigFiles > Version elements, each with Instance_Name,
            // optional VersionNotes_Text and File_Bytes as Base64 of the UTF-8 text.
            using (var writer = XmlWriter.Create(
                xml,
                new XmlWriterSettings()
                {
                    Indent = false
                }
            ))
            {
                writer.WriteStartElement("ConfigFiles");

                // Enumerating the deferred query here runs the change detection. Update rights are
                // checked per changed instance against the file's application and that instance's
                // environment, before anything is written.
                foreach (var instance in instancesToChange)
                {
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ConfigurationFile_Update, applicationId: configFile.Application_Id, environmentId: instance.EnvironmentId);
                    anyChanges = true;

                    writer.WriteStartElement("Version");

                    writer.WriteAttributeString("Instance_Name", instance.InstanceName);
                    // Blank or whitespace-only notes leave the attribute out instead of writing an
                    // empty one.
                    if (!string.IsNullOrWhiteSpace(byAppNotes))
                        writer.WriteAttributeString("VersionNotes_Text", byAppNotes);

                    writer.WriteAttributeString("File_Bytes", Convert.ToBase64String(instance.TextBytes));

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            // The writer was disposed when its using block ended, which flushes it, so xml is
            // complete here. When nothing changed, no versions are created.
            if (anyChanges)
            {
                DB.ConfigurationFiles_CreateConfigurationFileVersions(
                    configurationFileId_Id: configFileId,
                    configFilesXml: xml.ToString(),
                    byAppNotesText: releases
                );
            }
        }

        /// <summary>
        /// Compares old bytes and new text line by line with ReadLine, which strips line
        /// terminators. So "a\r\nb" and "a\nb" count as unchanged, and so does a lone trailing
        /// newline ("a\n" vs "a"). Null bytes or null text count as empty, and empty versus empty
        /// is unchanged.
        /// </summary>
        private static bool IsTextChanged(byte[] bytes, string text)
        {
            using (var oldStream = new System.IO.MemoryStream(bytes ?? new byte[0], false))
            using (var oldText = new System.IO.StreamReader(oldStream, Encoding.UTF8))
            using (var newText = new System.IO.StringReader(text ?? string.Empty))
            {
                string oldLine = oldText.ReadLine();
                string newLine = newText.ReadLine();
                while (oldLine != null && newLine != null)
                {
                    if (oldLine != newLine)
                        return true;

                    oldLine = oldText.ReadLine();
                    newLine = newText.ReadLine();
                }

                // One side ran out of lines. If both are null the texts match, otherwise one has
                // extra lines, so "a" vs "a\nb" returns true.
                if (oldLine != newLine)
                    return true;
            }

            return false;
        }

        protected override void AddSideBySideResources()
        {
            // Adds the page's companion script.
            this.IncludeClientResource(new JavascriptResource("/pages/configfiles/editconfigurationfilepage.cs.js"));
        }
    }
}
