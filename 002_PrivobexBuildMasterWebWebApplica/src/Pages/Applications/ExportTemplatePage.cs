/*
 * Builds a modal form that exports one application as a template or sample package to the
 * templates package source, then queues the export as a background execution. On postback, the
 * click handler reads the form controls and collects an optional icon. It picks the next free
 * patch number for the chosen major.minor compatibility level by listing the versions already in
 * the feed. It then serializes the export settings to XML, queues them and closes the modal onto
 * that execution's progress page. A static table of compatibility levels sets both the default
 * level and the choices in the compatibility dropdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack;
using Privobex.UPack.Net;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;


namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [PageTitle("Export Application Template")]
    [CanonicalUrl("/export-template")]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_Manage)]
    internal sealed class ExportTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Keys are template compatibility levels in major.minor form. Values are version strings
        /// shown as the lower bound of each level's range in the dropdown labels. Entries are read
        /// in enumeration order, and the first one becomes the current level.
        /// </summary>
        static Dictionary<string, string> MinComatBuildMasterVersions = new Dictionary<string, string>
        {
            { "1.7", "7.0.5" },
            { "1.6", "7.0.0" },
            { "1.5", "6.2.0" },
            { "1.4", "6.1.19" },
            { "1.3", "6.1.18" },
            { "1.2", "6.1.15" },
            { "1.1", "6.1.1" }
        };
        /// <summary>
        /// Parsed from the first key enumerated, so changing the table's order changes the default
        /// level. ToString(2) later turns it back into the same major.minor key that is used for
        /// dictionary lookups and dropdown values.
        /// </summary>
        static Version AppTemplatCompatVersion = new Version(MinComatBuildMasterVersions.First().Key);

        /// <summary>
        /// Major and minor parts of the default level, exposed publicly as plain integers.
        /// </summary>
        public static int AppTemplatCompatVersionMaj = AppTemplatCompatVersion.Major;
        public static int AppTemplatCompatVersionMin = AppTemplatCompatVersion.Minor;



        /// <summary>
        /// The application to export comes from the id query string argument and is looked up from
        /// the application cache when the controls are built.
        /// </summary>
        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public bool ShowAdvanced { get; set; }

        /// <summary>
        /// Exposes the page's application to the security shim so access can be scoped to that
        /// application.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        /// <summary>
        /// The Advanced... button calls this with showAdvanced true to reload the modal with the
        /// extra fields visible.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, bool showAdvanced = false)
        {
            return HttpArgumentProvider.BuildUrl<ExportTemplatePage>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(ShowAdvanced), showAdvanced));
        }
        protected override void CreateChildControls()
        {
            var application = ApplicationCache.GetApplication(this.ApplicationId);

            // TryCreate may yield null, so later reads of config use null-conditional access and
            // fall back to values from the application record.
            var config = ApplicationConfiguration.TryCreate(application);

            // Tags compare case-insensitively, so an imported "Template" tag merges with the
            // built-in one instead of adding a second entry.
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "template" };
            if (config?.ImportedPackageTags != null)
            {
                foreach (var t in config.ImportedPackageTags)
                {
                    // The "privobex" and "featured" tags are not carried over from an imported
                    // package into a new export.
                    if (t.Equals("privobex", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (t.Equals("featured", StringComparison.OrdinalIgnoreCase))
                        continue;

                    tags.Add(t);
                }
            }

            // Each character outside letters, digits, underscore, hyphen and dot becomes an
            // underscore, e.g. "My App!" becomes "My_App_".
            var sanitizedAppName = Regex.Replace(application.Application_Name, @"[^a-zA-Z0-9_\-.]", "_");

            // In advanced mode the placeholder prefers the name of the package the application was
            // imported from, if the configuration has one.
            var txtPackageName = new AhTextInput
            {
                Placeholder = this.ShowAdvanced ? (config?.ImportedPackageName ?? sanitizedAppName) : sanitizedAppName
            };

            var txtPackageTitle = new AhTextInput { Placeholder = application.Application_Name };
            var txtDescription = new AhTextArea { Placeholder = application.Application_Description };
            var ctlUpload = new AhFileUpload();

            var txtTags = new TagTextBox(tags, tags)
            {
                AllowTagCreation = true
            };

            var ddlPackageVersion = new SelectList(BuildApplicationTemplateCompatabilityLevels());
            // SelectedValue must equal one of the item values, which are the table's major.minor
            // keys, so ToString(2) is used to match that format.
            ddlPackageVersion.SelectedValue = AppTemplatCompatVersion.ToString(2);

            var chkSample = new AhCheckboxInput { LabelText = "Export as Sample Application (include history, etc.)" };
            var ctlError = new InfoBox("There was an error exporting the template: ") { BoxType = InfoBoxType.Error, Visible = false};

            this.MainContent.Add(
                ctlError,
                new Div(
                    new InfoBox(InfoBoxType.Information, "These settings are primarily used by Fabrikam, to create templates and sample applications for the Create New Application page.") { Visible = this.ShowAdvanced },
                    new InfoBox(InfoBoxType.Notice, new A("https://docs.fabrikam.example/docs/buildmaster/administration/applications/application-templates?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster6", "Application Templates") { Target = "_blank" }, " are exported application that will appear on the Create New Application page. Note that you'll need to the ", new A(ListSecureResourcesPage.BuildUrl(), "Templates package source") { Target = "_top" }, " to something that thi instance of BuildMaster has write-access to.") { Visible = !this.ShowAdvanced},
                    new SlimFormField("Compatibility:", ddlPackageVersion) { HelpText = "Current is recommended unless you're building for older versions of BuildMaster. Newer template versions will not show up in older instances of BuildMaster.", Visible = this.ShowAdvanced },
                    new SlimFormField("Package name:", txtPackageName) { Visible = this.ShowAdvanced },
                    new SlimFormField("Package tags:", txtTags) { HelpText = "[template] and [sample] will automatically be added; these have minimal use outside of that", Visible = this.ShowAdvanced },
                    new SlimFormField("Title:", txtPackageTitle),
                    new SlimFormField("Description:", txtDescription),
                    new SlimFormField("Icon:", ctlUpload),
                    new SlimFormField("Options:", chkSample) { Visible = this.ShowAdvanced },
                    new ActionButtonContainer(
                       new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(ApplicationId, true), "Advanced...") { Class = "button", Visible = !this.ShowAdvanced }),
                       new PostBackButtonLink
                       {
                           InnerText = "Export Template",
                           ClickAsync = async () =>
                           {
                               // Any exception from the feed lookup, icon copy or queuing is
                               // caught below and shown in the error box, leaving the modal open.
                               try
                               {
                                   var client = await ProGetClient.TryCreateTemplatesSourceAsync();
                                   var packageName = AH.CoalesceString(txtPackageName.Value?.Trim(), txtPackageName.Placeholder.Trim());

                                   byte[] icon = null;
                                   string iconExtension = null;
                                   // The icon is optional: with no upload or an empty file, both
                                   // icon and iconExtension stay null in the execution.
                                   if (ctlUpload.UploadedFile?.Length > 0)
                                   {
                                       // The stream is presized to the upload's length before the
                                       // upload is copied into it.
                                       using (var file = new MemoryStream((int)ctlUpload.UploadedFile.Length))
                                       {
                                           await ctlUpload.UploadedFile.CopyToAsync(file);
                                           icon = file.ToArray();
                                           // The extension is the text after the last dot,
                                           // lower-cased: "Logo.PNG" gives "png". A name with no
                                           // dot yields the whole name, since LastIndexOf returns
                                           // -1 and the substring starts at 0.
                                           iconExtension = ctlUpload.FileName.Substring(ctlUpload.FileName.LastIndexOf('.') + 1).ToLowerInvariant().Trim();
                                       }
                                   }

                                   // Keeps only existing versions whose major.minor equals the
                                   // selected level, ordered from highest patch down, so the first
                                   // item is the latest at that level.
                                   System.Collections.Generic.IEnumerable<UniversalPackageVersion> versions = (await client.UpackFeed.ListPackageVersionsAsync(new UniversalPackageId(packageName))).Where(ver => $"{ver.Version.Major}.{ver.Version.Minor}" == ddlPackageVersion.SelectedValue).OrderByDescending(ver => ver.Version.Patch).Select(ver => ver.Version);
                                   // The next patch is one past the highest existing one. With
                                   // 2.1.0 and 2.1.3 present it is 4; with none, the -1 default
                                   // makes it 0, so the first export at a level is x.y.0.
                                   BigInteger patch = (versions.FirstOrDefault()?.Patch ?? -1) + 1;
                                   var version = UniversalPackageVersion.Parse($"{ddlPackageVersion.SelectedValue}.{patch}");

                                   // Starts from the user's selected tags and then adds sample or
                                   // template depending on the checkbox. The set keeps a tag that
                                   // was already selected from appearing twice.
                                   var packageTags = new HashSet<string>(txtTags.SelectedTags, StringComparer.OrdinalIgnoreCase);

                                   if (chkSample.Checked)
                                   {
                                       packageTags.Add("sample");
                                   }
                                   else
                                   {
                                       packageTags.Add("template");
                                   }

                                   // Sample mode turns ExportAsTemplate off and IncludeHistory on.
                                   // TemplateVersion is the chosen major.minor level, while
                                   // PackageVersion adds the computed patch.
                                   var exec = new ExportApplicationExecution
                                   {
                                       ExportAsTemplate = !chkSample.Checked,
                                       ApplicationIds = new[] { application.Application_Id },
                                       PackageName = packageName,
                                       PackageTitle = AH.CoalesceString(txtPackageTitle.Value.Trim(), txtPackageTitle.Placeholder),
                                       PackageTags = packageTags.ToArray(),
                                       PackageVersion = version.ToString(),
                                       TemplateDescription = AH.NullIf(txtDescription.Value, string.Empty),
                                       Icon = icon,
                                       IconExtension = iconExtension,
                                       PackageSourceId = client.PackageSourceData.ResourceInfo.Id,
                                       IncludeHistory = chkSample.Checked,
                                       TemplateVersion = Version.Parse(ddlPackageVersion.SelectedValue)
                                   };

                                   // The settings are stored as serialized XML under the name
                                   // "Export Application", and the returned id opens the progress
                                   // page that replaces this modal.
                                   var executionId = await DB.Executions_CreateManualExecutionAsync("Export Application", exec.SerializeToPersistedObjectXml(), BuildMasterConfig.Service.HighAvailabilityMode);
                                   this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId.Value));
                               }
                               catch (Exception ex)
                               {
                                   // Each failed attempt appends another paragraph, so repeated
                                   // failures pile up messages beneath the box's heading.
                                   ctlError.Controls.Add(new P(ex.Message));
                                   ctlError.Visible = true;
                               }
                           }
                       },
                       new CloseModalButtonLink()
                    )
                )
            );
        }

        /// <summary>
        /// Builds one dropdown item per table entry, in enumeration order, with the major.minor key
        /// as each item's value.
        /// </summary>
        private static IEnumerable<SelectListItem> BuildApplicationTemplateCompatabilityLevels()
        {
            // The running version in major.minor.build form, read from this page's assembly.
            var curBmVer = typeof(ExportTemplatePage).Assembly.GetName().Version.ToString(3);

            var latest = MinComatBuildMasterVersions[AppTemplatCompatVersion.ToString(2)];

            // If the running version equals the current level's listed version, the range is that
            // single value. Otherwise it spans both, e.g. "7.0.5 to 7.2.1" when running 7.2.1.
            var curRange = curBmVer == latest
                ? latest
                : $"{latest} to {curBmVer}"; 

            // Only the first item is labelled Current and uses curRange. Each later item shows its
            // own listed version up to the running version.
            return MinComatBuildMasterVersions
                .Select((kvp, i) => i == 0
                    ? new SelectListItem($"Current ({kvp.Key}): BuildMaster {curRange}", kvp.Key)
                    : new SelectListItem($"Previous ({kvp.Key}): BuildMaster {kvp.Value} to {curBmVer}", kvp.Key)
                );
        }
    }
}
