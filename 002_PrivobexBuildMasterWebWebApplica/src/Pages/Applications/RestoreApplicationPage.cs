/*
 * Builds a modal form that restores an application from a package in a chosen package source and
 * queues the restore as a background execution. The source, name and version pickers are chained,
 * so each choice narrows the next. On Restore, the handler refuses the default overwrite mode if
 * an application with the package's name already exists. Otherwise it resolves the chosen source,
 * serializes an import execution to XML, queues it and closes the modal onto the execution's
 * progress page.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Packages;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [PageTitle("Restore Application from Backup")]
    [CanonicalUrl("/restore-application")]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_Manage)]
    internal sealed class RestoreApplicationPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Optional source id passed to the picker as its initial selection.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? PackageSourceId { get; set; }

        public static string BuildUrl(int? packageSourceId = null)
        {
            return HttpArgumentProvider.BuildUrl<RestoreApplicationPage>(Arg(nameof(PackageSourceId), packageSourceId));
        }
        protected override void CreateChildControls()
        {
            var ddlPackageSource = new PackageSourcePicker { PackageSourceId = this.PackageSourceId };
            // The name picker is given the source picker, and the version picker is given both,
            // chaining the three choices.
            var txtPackageName = new PackageNamePicker(ddlPackageSource);
            var txtPackageVersion = new PackageVersionPicker(ddlPackageSource, txtPackageName);
            // Item values are enum member names so that the handler can parse them back into
            // OverwriteBehavior.
            var ddlOverwriteMode = new SelectList(
                new SelectListItem("Default (do not overwrite)", nameof(OverwriteBehavior.Default), selected: true),
                new SelectListItem("Rename Restored Appplication", nameof(OverwriteBehavior.Rename)),
                new SelectListItem("Merge Configuration", nameof(OverwriteBehavior.Merge))
            );
            var chkRestoreHistory = new AhCheckboxInput { LabelText = "Restore history", Checked = true };
            var ctlAppAlreadyExistsError = new InfoBox(InfoBoxType.Error, new P("The " + txtPackageName.PackageName + " application already exists and overwrite behavior is set to default.")) { Visible = false };

            this.MainContent.Add(
                ctlAppAlreadyExistsError,
                new Div(
                    new SlimFormField(
                        "Package source:",
                        new Div(ddlPackageSource) { Style = "width: 80%; display: inline-block;" },
                        " ",
                        new A(ListSecureResourcesPage.BuildUrl(), "create...") { Target = "_top" }
                    )
                    { Class = "source" },
                    new SlimFormField("Name:", txtPackageName),
                    new SlimFormField("Version:", txtPackageVersion),
                    new SlimFormField("History:", chkRestoreHistory),
                    new SlimFormField("Overwrite behavior:", ddlOverwriteMode),
                    new ActionButtonContainer(
                        new PostBackButtonLink
                        {
                            InnerText = "Restore",
                            ClickAsync = async () =>
                            {
                                // If parsing fails, overwriteMode keeps the enum's zero value.
                                Enum.TryParse(ddlOverwriteMode.SelectedValue, out OverwriteBehavior overwriteMode);

                                // The package name is looked up as an application name. Rename and
                                // Merge skip this check and leave any name clash to the import.
                                if (overwriteMode == OverwriteBehavior.Default && ApplicationCache.GetApplication(txtPackageName.PackageName) != null)
                                {
                                    ctlAppAlreadyExistsError.Visible = true;
                                    return;
                                }

                                using (var cn = new DB.Context())
                                {
                                    // Resolves the selected source id against the known package
                                    // sources. If none matches, the handler returns with no
                                    // message and nothing is queued.
                                    var package = SDK.GetPackageSources().FirstOrDefault(s => s.ResourceInfo.Id == ddlPackageSource.PackageSourceId);
                                    if (package == null)
                                        return;
                                    // Missing environments are always created. History follows the
                                    // checkbox, and the current user is recorded as the creator.
                                    var exec = new ImportApplicationExecution()
                                    {
                                        PackageSourceId = package.ResourceInfo.Id,
                                        PackageName = txtPackageName.PackageName,
                                        PackageVersion = txtPackageVersion.PackageVersion,
                                        OverwriteBehavior = overwriteMode,
                                        CreateMissingEnvironments = true,
                                        ImportHistory = chkRestoreHistory.Checked,
                                        CreatedByUser = this.User.UserInfo
                                    };

                                    // The import is stored as serialized XML under the name
                                    // "Restore Application", and its id opens the progress page
                                    // that replaces this modal.
                                    var executionId = await cn.Executions_CreateManualExecutionAsync("Restore Application", exec.SerializeToPersistedObjectXml(), BuildMasterConfig.Service.HighAvailabilityMode);
                                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId.Value));
                                }
                            }
                        },
                        new CloseModalButtonLink()
                    )
                )
            );
        }
    }
}
