/*
 * Shows a modal page that compares two versions of a configuration file and renders the
 * differences between them. The constructor sets up lazy loaders that share one database call, so
 * the file record, its instances, its versions and its modified-instance rows all come from a
 * single query the first time any of them is read. CreateChildControls builds the picker controls,
 * seeds them from the query string, and writes a script call that passes the control IDs, the
 * version list and an AJAX URL. GetDifferences, reached through that URL, reads the posted form
 * fields, checks permission for each side, and writes HTML-encoded diff segments.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.Web;
    using Privobex.BuildMaster.Data;
    using Privobex.BuildMaster.Data.Tables;
    using Privobex.BuildMaster.Extensibility;
    using Privobex.BuildMaster.Util.Files;
    using Privobex.BuildMaster.Web.Controls;
    using Privobex.BuildMaster.Web.Security;
    using Privobex.BuildMaster.Web.WebApplication.Controls;
    using Privobex.Data;
    using static Privobex.PrivobexLib.Util;
    using Privobex.Security;
    using Privobex.Web;
    using Privobex.Web.ClientResources;
    using Privobex.Web.Controls;
    using Privobex.Web.Controls.SimpleHtml;
    using Privobex.Web.Handlers;
    using Privobex.Web.HttpArgs;
    using Privobex.Web.PageFree;

    [CanonicalUrl("/applications/configuration-files/compare")]
    [ModalPage]
    [PageTitle("Compare Configuration File Versions")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_Compare)]
    internal sealed class CompareConfigurationFileVersionsPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Each of these four lazies reads from the same shared query result built in the
        /// constructor, so the database is hit at most once per page instance.
        /// </summary>
        private Lazy<ConfigurationFiles_Extended> getConfigFile;
        private Lazy<IEnumerable<ConfigurationFileInstances_Extended>> getInstances;
        private Lazy<IEnumerable<ConfigurationFileVersions_Combined>> getVersions;
        private Lazy<IEnumerable<ConfigurationFileVersions_ModifiedInstances>> getModifiedInstances;

        public CompareConfigurationFileVersionsPage()
        {
            // The lambda reads ConfigurationFileId when Value is first used, not at construction,
            // so the query-string binding has to run before any of the lazies are read.
            var getConfigInfo = new Lazy<Data.DB.Outputs.ConfigurationFiles_GetConfigurationFile>(() => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, YNIndicator.Yes));
            // First throws if the query returns no file row, so an unknown ConfigurationFileId
            // fails here.
            this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
            this.getInstances = new Lazy<IEnumerable<ConfigurationFileInstances_Extended>>(() => getConfigInfo.Value.ConfigurationFileInstances_Extended);
            this.getVersions = new Lazy<IEnumerable<ConfigurationFileVersions_Combined>>(() => getConfigInfo.Value.ConfigurationFileVersions_Combined);
            this.getModifiedInstances = new Lazy<IEnumerable<ConfigurationFileVersions_ModifiedInstances>>(() => getConfigInfo.Value.ConfigurationFileVersions_ModifiedInstances);
        }

        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string SourceInstanceName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? SourceVersion { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string TargetInstanceName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? TargetVersion { get; set; }

        /// <summary>
        /// Reading this triggers the shared query, so the security check depends on
        /// ConfigurationFileId already being bound.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;

        /// <summary>
        /// nameof keeps the argument names identical to the query-string-bound properties below, so
        /// the URL built here round-trips into those properties.
        /// </summary>
        public static string BuildUrl(int configurationFileId, string sourceInstanceName = null, int? sourceVersion = null, string targetInstanceName = null, int? targetVersion = null)
        {
            return HttpArgumentProvider.BuildUrl<CompareConfigurationFileVersionsPage>(
                Arg(nameof(ConfigurationFileId),configurationFileId),
                Arg(nameof(SourceInstanceName), sourceInstanceName),
                Arg(nameof(SourceVersion), sourceVersion),
                Arg(nameof(TargetInstanceName), targetInstanceName),
                Arg(nameof(TargetVersion), targetVersion)
            );
        }

        protected override void CreateChildControls()
        {
            // Only instances whose application and environment the user may compare are offered,
            // and this filtered list feeds both dropdowns.
            var instances = this.getInstances.Value
                .Where(i => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_Compare, applicationId: i.Application_Id, environmentId: i.Environment_Id))
                .Select(i => i.Instance_Name)
                .ToList();
            // GroupJoin attaches every modified-instance row with the same version number to its
            // version, and a version with no such rows keeps an empty group instead of being
            // dropped. For example, version 3 produces value "3" and text "3: " followed by its
            // formatted creation time. Versions are ordered newest first.
            var versions = this.getVersions.Value
                .GroupJoin(
                    this.getModifiedInstances.Value,
                    v => v.Version_Number,
                    i => i.Version_Number,
                    (v,modifiedInstances) => new { v, modifiedInstances }
                )
                .OrderByDescending(a => a.v.Version_Number)
                .Select(
                    a => new
                    {
                        value = a.v.Version_Number.ToString(),
                        text = a.v.Version_Number.ToString() + ": " + WUtil.FormatUtcDateTime(a.v.Version_CreatedOn_Date, DateTimeFormat.DateAndTime),
                        modifiedInstances = a.modifiedInstances.Select(i => i.Instance_Name)
                    }
                )
                .ToList();

            var ddlInstance1 = new SelectList
            {
                ID = "ddlInstance1"
            };
            ddlInstance1.Items.AddRange(instances.Select(i => new SelectListItem(i, i)));
            // The source instance from the query string is preselected only when it is non-empty,
            // otherwise the dropdown keeps its default.
            if(!string.IsNullOrEmpty(this.SourceInstanceName))
                ddlInstance1.SelectedValue = this.SourceInstanceName;

            // The version is held in a hidden input rather than a dropdown. The version list
            // itself reaches the page only through the Init payload written below.
            var ddlVersion1 = new AhHiddenInput
            {
                ID = "ddlVersion1"
            };
            // A query-string version is stored as its decimal string, matching the value format
            // used in the versions payload.
            if(this.SourceVersion != null)
                ddlVersion1.Value = this.SourceVersion.ToString();

            var ddlInstance2 = new SelectList
            {
                ID = "ddlInstance2"
            };
            ddlInstance2.Items.AddRange(instances.Select(i => new SelectListItem(i, i)));
            if (!string.IsNullOrEmpty(this.TargetInstanceName))
                ddlInstance2.SelectedValue = this.TargetInstanceName;

            var ddlVersion2 = new AhHiddenInput
            {
                ID = "ddlVersion2"
            };
            if (this.TargetVersion != null)
                ddlVersion2.Value = this.TargetVersion.ToString();

            var chkApplyTemplates = new AhCheckboxInput
            {
                ID = "chkApplyTemplates",
                LabelText = "Apply templates and variables"
            };
            var txtDiffs = new Pre
            {
                ID = "txtDiffs",
                Class = "diffs"
            };

            // The layout places instance 1 and version 1 on the left, instance 2 and version 2 on
            // the right, the template checkbox below them, and the diff output after all of it.
            this.MainContent.Add(
                new Div(
                    new Div(
                        new Div(
                            new Div(new Span("Instance 1:") { Class = "label" }, ddlInstance1),
                            new Div(new Span("Version 1:") { Class = "label" }, ddlVersion1)
                        )
                        { Class = "left" },                 
                        new Div(
                            new Div(new Span("Instance 2:") { Class = "label" }, ddlInstance2),
                            new Div(new Span("Version 2:") { Class = "label" }, ddlVersion2)
                        )
                        { Class = "right" }
                    )
                    { Class = "top " },
                    new Div(chkApplyTemplates)
                    { 
                        Class = "bottom"
                    }
                )
                {
                    // With IsIdRequired off, the wrapper div needs no ID. The script locates only
                    // the controls whose IDs are listed in the Init payload.
                    Class = "diff-controls",
                    IsIdRequired = false
                },
                txtDiffs
            );

            // The stylesheet is added here and not in AddSideBySideResources.
            this.IncludeClientResource(new StylesheetResource("/Resources/StyleSheets/ConfigFileDiffs.css"));

            // This writes CompareConfigurationFileVersionsPage.Init({...}) into a jQuery
            // document-ready block. The JSON carries the control IDs so the script can find each
            // control, along with the AJAX URL and the grouped version list.
            this.HeadContent.Add(
                new RenderJQueryDocReadyDelegator(
                    w =>
                    {
                        w.Write("CompareConfigurationFileVersionsPage.Init(");
                        JavaScript.WriteJson(
                            w,
                            new
                            {
                                url = DynamicHttpHandling.GetProcessRequestDelegateUrl(GetDifferences),
                                configId = this.ConfigurationFileId,
                                ddlInstance1 = ddlInstance1.ID,
                                ddlVersion1 = ddlVersion1.ID,
                                ddlInstance2 = ddlInstance2.ID,
                                ddlVersion2 = ddlVersion2.ID,
                                chkApplyTemplates = chkApplyTemplates.ID,
                                txtDiffs = txtDiffs.ID,
                                versions
                            }
                        );
                        w.Write(");");
                    }
                )
            );
        }

        /// <summary>
        /// ForceManualTaskValidation goes with the explicit CanPerformTask checks below, which are
        /// made against the application and environment of each requested instance.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void GetDifferences(HttpContext context)
        {
            // int.Parse throws on a missing or non-numeric configId or version1, and First throws
            // when no matching version row exists, so bad input ends the request with an
            // exception.
            var getConfig1 = DB.Context.Default.ConfigurationFiles_GetConfigurationFileVersion(
                int.Parse(context.Request.Form["configId"]),
                context.Request.Form["instance1"],
                int.Parse(context.Request.Form["version1"])
            );
            var config1 = getConfig1.First();
            // The check is repeated here because the posted instance names come from the request
            // and are not limited to the filtered list shown on the page.
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_Compare, applicationId: config1.Application_Id, environmentId: config1.Environment_Id))
                throw new SecurityException();

            var getConfig2 = DB.Context.Default.ConfigurationFiles_GetConfigurationFileVersion(
                int.Parse(context.Request.Form["configId"]),
                context.Request.Form["instance2"],
                int.Parse(context.Request.Form["version2"])
            );
            var config2 = getConfig2.First();
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_Compare, applicationId: config2.Application_Id, environmentId: config2.Environment_Id))
                throw new SecurityException();

            // The flag is true only when the field parses as a boolean true. A missing, empty or
            // unparsable value counts as false.
            bool applyTemplates =
                bool.TryParse(context.Request.Form["applyTemplates"], out bool value) &&
                value;

            // Without templates, the stored bytes are decoded as UTF-8. With templates, the text
            // comes from running the deployer for that version.
            var text1 = applyTemplates ? GetConfigText(config1) : System.Text.Encoding.UTF8.GetString(config1.File_Bytes);
            var text2 = applyTemplates ? GetConfigText(config2) : System.Text.Encoding.UTF8.GetString(config2.File_Bytes);

            context.Response.ContentType = "text/html";
            var writer = context.Response.Output;
            // Delete segments and insert segments are each wrapped in a span with a class, while
            // unchanged text is written bare. Every segment is HTML-encoded first, so file content
            // cannot inject markup into the response.
            foreach (var diff in Diff.FindDifferences(text1, text2))
            {
                if (diff.DifferenceType == TextDifferenceType.Delete)
                    writer.Write("<span class=\"delete\">" + HttpUtility.HtmlEncode(diff.Text) + "</span>");
                else if (diff.DifferenceType == TextDifferenceType.Insert)
                    writer.Write("<span class=\"insert\">" + HttpUtility.HtmlEncode(diff.Text) + "</span>");
                else
                    writer.Write(HttpUtility.HtmlEncode(diff.Text));
            }
        }

        /// <summary>
        /// Produces the text that a deployment of this file, instance and version would write,
        /// using a context built from the version's own group, application, deployable and
        /// environment IDs.
        /// </summary>
        private static string GetConfigText(ConfigurationFileVersions_Extended config)
        {
            var deployer = new Privobex.BuildMaster.ConfigurationFiles.ConfigurationFileDeployer(
                new Privobex.BuildMaster.ConfigurationFiles.ConfigurationFileDeploymentOptions
                {
                    ConfigurationFileId = config.ConfigurationFile_Id,
                    InstanceName = config.Instance_Name,
                    VersionNumber = config.Version_Number
                }
            );

            var context = new SimpleBuildMasterContext(
                applicationGroupId: config.ApplicationGroup_Id,
                applicationId: config.Application_Id,
                deployableId: config.Deployable_Id,
                environmentId: config.Environment_Id
            );

            using (var writer = new StringWriter())
            {
                // The same context object fills both of the first two arguments. The asynchronous
                // write is blocked on synchronously because the AJAX handler is synchronous.
                deployer.WriteAsync(context, context, writer).GetAwaiter().GetResult();
                // The StringWriter is flushed before its buffer is read.
                writer.Flush();
                return writer.ToString();
            }
        }

        /// <summary>
        /// Adds the page's script, which defines the Init function called in the head content.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new JavascriptResource("/pages/configfiles/compareconfigurationfileversionspage.cs.js"));
        }
    }
}
