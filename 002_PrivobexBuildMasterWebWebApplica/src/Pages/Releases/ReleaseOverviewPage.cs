/*
 * Builds the overview page for one release: it loads the page's ReleaseModel, answers 404 with an
 * error banner when the release is missing or belongs to another application, and otherwise lays
 * out a set of panels in the main content. Every panel is a nested private control built from the
 * same ReleaseModel. Several panels query the database in their constructors and set control
 * visibility from WebUserContext task checks. Two AJAX handlers delete release variables and
 * target dates, and each handler validates privileges itself before it changes data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases.Variables;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts;
using Privobex.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    /// <summary>
    /// Reaching the page needs the ManageReleases task; edit rights are checked separately with
    /// ManageReleases_Edit, scoped to the application.
    /// </summary>
    [CanonicalUrl("/releases/release")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageReleases)]
    internal sealed class ReleaseOverviewPage : ReleasePage, IApplicationHandler
    {
        /// <summary>
        /// Adds the release id as a "ReleaseId" argument to the application-scoped base URL of this
        /// page type.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, int releaseId)
        {
            return BuildUrlBase<ReleaseOverviewPage>(applicationId, Arg("ReleaseId", releaseId));
        }

        /// <summary>
        /// Compared with the loaded release's Application_Id, so a release id that belongs to a
        /// different application is reported as not found rather than shown.
        /// </summary>
        public ApplicationId ApplicationId { get; set; }

        protected override void CreateChildControls()
        {
            // Each panel below receives this same model instance, so they all render the same
            // release state.
            var model = this.ReleaseModel;
            var release = model.Release;

            // A missing release and an application mismatch get the same treatment: status 404,
            // but the page still renders a navigation banner and an error box naming the requested
            // id.
            if (release == null || release.Application_Id != this.ApplicationId)
            {
                this.Context.Response.StatusCode = 404;

                this.MainContent.Add(
                    new ApplicationNavigationBanner(this.ApplicationId.Id, this.ApplicationId.Name + " Releases"),
                    new ContentContainer(InfoBox.Error($"Release (ID={this.ReleaseId}) does not exist."))
                );

                // Returning here keeps every later step from dereferencing a null release.
                return;
            }

            // This flag goes only to ReleaseVariables; the other panels read model.CanManage
            // instead.
            var canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageReleases_Edit, applicationId: this.ApplicationId);

            // For example, application "Web" with release "1.2" gives the title "Web 1.2", which
            // also labels the navigation banner.
            this.Title = $"{release.Application_Name} {release.Release_Name}";

            // The restore button sits inside cancelBox, so it can only appear on a cancelled
            // release, and only for users with edit rights.
            var restoreReleaseButton = new ActionButtonContainer(
                new OpenModalButtonLink
                {
                    Href = RestoreReleasePage.BuildUrl(release.Release_Id),
                    InnerText = "Restore Release " + release.Release_Name,
                    ModalHeight = 300
                }
            ) { Visible = canManage };

            // Shown only when the status name is exactly "Cancelled"; a null cancel reason renders
            // as empty italic text instead of failing.
            var cancelBox = new InfoBox(
                InfoBoxType.Warning,
                new P($"This release was canceled on {WUtil.FormatFriendlyUserActionTime(release.CancelledBy_User_Name, release.CancelledOn_Date)}."),
                new I(release.CancelledReason_Text ?? ""),
                restoreReleaseButton
            ) { Visible = release.ReleaseStatus_Name == "Cancelled" };

            var deployedBuild = model.DeployedBuild;

            // The info box is always created so the layout below can include it unconditionally;
            // it is hidden when no deployed build exists.
            var successBox = InfoBox.Info();
            if(deployedBuild != null)
            {
                successBox.Controls.Add(
                    new P(
                        new A(BuildOverviewPage.BuildUrl(deployedBuild), "Build " + deployedBuild.Build_Number),
                        " of this release was deployed."
                    )
                );
            }
            else
            {
                successBox.Visible = false;
            }

            // The panels are built before the layout so each constructor runs its own queries and
            // permission checks first.
            var releaseVars = new ReleaseVariables(model, canManage);
            var releaseDeployables = new ReleaseDeployables(model);
            var releaseNotes = new ReleaseNotes(model);
            var issueSummary = new IssueSummary2(model);
            var releaseConfigFiles = new ReleaseConfiguratonFiles(model);
            var changeScripts = new ChangeScripts(model);
            var restoreOrCancelBox = new RestoreOrCancelBox(model);

            // Left column holds details, target dates, config files and deployables; right column
            // holds variables and notes. The stages timeline appears only when the status is
            // "Active".
            this.MainContent.Add(
                new ApplicationNavigationBanner(release.Application_Id, this.Title),
                new ContentContainer(
                    new ReleaseAndBuildTabs(model),
                    cancelBox,
                    successBox,
                    new TitledContainer("Build Stages", new ReleaseStagesTimeline(model))
                    {
                        Visible = release.ReleaseStatus_Name == "Active"
                    },
                    new TwoColumnContainer(
                        new Div(
                            new ReleaseDetails(model),
                            new ReleaseTargetDates(model),
                            releaseConfigFiles,
                            releaseDeployables
                        ),
                        new Div(
                            releaseVars,
                            releaseNotes
                        )
                    ),
                    issueSummary,
                    new TwoColumnContainer(
                        changeScripts,
                        restoreOrCancelBox
                    )
                )
            );
        }

        /// <summary>
        /// Details table showing pipeline, template and creator, with an edit modal that refreshes
        /// the page on close.
        /// </summary>
        private sealed class ReleaseDetails : SimplePageControl
        {
            public ReleaseDetails(ReleaseModel model)
            {
                var release = model.Release;
                // TryCreate can yield null, so the null-conditional access lets
                // defaultTemplateName still be computed when no application configuration exists.
                var appConfig = ApplicationConfiguration.TryCreate(release.Application_Id);
                var defaultTemplateName = AH.CoalesceString(appConfig?.DefaultReleaseTemplateName, "Default");

                var templateRow = new StyledTableRow("Template");
                // The template row is hidden when the release has no template or uses the default
                // one, compared case-insensitively, so "default" and "Default" both hide it.
                if (release.ReleaseTemplate_Name == null || string.Equals(release.ReleaseTemplate_Name, defaultTemplateName, StringComparison.OrdinalIgnoreCase))
                {
                    templateRow.Visible = false;
                }
                else
                {
                    // A null ReleaseTemplate in the load result means the named template could not
                    // be found.
                    var templateLoad = ReleaseTemplate.LoadFromRaft(release.Application_Id, release.ReleaseTemplate_Name);

                    var templateConfig = templateLoad.ReleaseTemplate;
                    // A template that cannot be loaded is flagged with a danger block and an
                    // explanatory tooltip; this branch also requires a non-null status name.
                    if (templateConfig == null && release.ReleaseStatus_Name != null)
                    {
                        var missingTemplateBlock = new InfoBlock(release.ReleaseTemplate_Name) { BlockType = InfoBlockType.Danger };
                        missingTemplateBlock.Attributes.Add("title", "This template does not exist, but it does exist in the version this release was created from.");
                        templateRow.Cells.Add(new StyledTableCell(missingTemplateBlock));
                    }
                    else if (model.CanManage)
                    {
                        // Managers get a link to the template's own page, built from the id that
                        // the load returned.
                        templateRow.Cells.Add(new StyledTableCell(new A(ReleaseTemplateOverviewPage.BuildUrl(model.Release.Application_Id, templateLoad.ReleaseTemplateId), release.ReleaseTemplate_Name)));
                    }
                    else
                    {
                        templateRow.Cells.Add(new StyledTableCell(new Span(release.ReleaseTemplate_Name)));
                    }
                }

                // The "edit" modal refreshes the whole page on close, so changed details and
                // template appear without a manual reload.
                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Details",
                            new ActionButtonContainer(
                                new ModalHyperLink
                                {
                                    InnerText = "edit",
                                    Href = EditReleasePage.BuildUrl(release.Application_Id, release.Release_Id),
                                    RefreshOnClose = true
                                }
                            ) { Visible = model.CanManage }
                        ),
                        new StyledTable(
                            new StyledTableRow(
                                "Pipeline",
                                new PipelineHyperlink(release.Application_Id, release.Pipeline_Name)
                            ),
                            templateRow,
                            new StyledTableRow(
                                "Created",
                                WUtil.FormatFriendlyUserActionTime(release.CreatedBy_User_Name ?? "SYSTEM", release.CreatedOn_Date)
                            )
                        )
                    )
                );
            }
        }
        /// <summary>
        /// Table of release variables, with add, bulk-edit or template-driven editing depending on
        /// the template's restriction.
        /// </summary>
        private sealed class ReleaseVariables : Div
        {
            public ReleaseVariables(ReleaseModel model, bool canManage)
            {
                this.Classes.Add("variable-value-container");

                // A release without a template, or whose template leaves RestrictVariables unset,
                // is treated as unrestricted.
                bool areVarsRestricted = model.ReleaseTemplate?.RestrictVariables ?? false;

                var release = model.Release;
                var varTable = new StyledTable();
                var varRendererFactory = new VariableValueRendererFactory(model);

                foreach (var var in model.Variables)
                {
                    // Value type "S" gives '$', "V" gives '@' and any other code gives '%'; a
                    // variable Port with code "S" is shown as "$Port".
                    var sigil = var.ValueType_Code == "S" ? '$' : var.ValueType_Code == "V" ? '@' : '%';
                    // The name cell holds an edit link and a plain-text label whose visibility
                    // conditions are exact complements, so each row shows exactly one of them.
                    varTable.Rows.Add(
                        new StyledTableRow(
                            new StyledTableCell(
                                new ModalHyperLink
                                {
                                    InnerText = sigil + var.Variable_Name,
                                    Href = CreateOrEditReleaseVariablePage.BuildUrl(release.Release_Id, var.Variable_Name),
                                    UpdateOnClose = varTable,
                                    Visible = canManage && !areVarsRestricted
                                },
                                new LiteralHtml(sigil + var.Variable_Name, true)
                                {
                                    Visible = !canManage || areVarsRestricted
                                }
                            ),
                            new StyledTableCell(varRendererFactory.CreateRenderer(var))
                            {
                                Class = "fixed-width"
                            },
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.Create<int, string>(DeleteReleaseVariable, var.Release_Id, var.Variable_Name),
                                    "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?"
                                )
                                {
                                    UpdateOnClose = varTable,
                                    Visible = !areVarsRestricted
                                }
                            )
                        )
                    );
                }

                // With restricted variables the only action is "set variables" from the template;
                // otherwise "bulk edit" and "add" are offered. The whole action area is hidden
                // without canManage.
                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Release Variables",
                            new ActionButtonContainer(
                                areVarsRestricted
                                    ? (ISimpleControl)new ModalHyperLink(EditReleaseVariablesFromTemplatePage.BuildUrl(release.Release_Id), "set variables")
                                    : new SimplePageControl(
                                        new ModalHyperLink(EditJsonReleaseVariablesPage.BuildUrl(release.Release_Id), "bulk edit"),
                                        " | ",
                                        new ModalHyperLink
                                        {
                                            InnerText = "add",
                                            Href = CreateOrEditReleaseVariablePage.BuildUrl(release.Release_Id, null),
                                            UpdateOnClose = varTable
                                        }
                                    )
                            )
                            { Visible = canManage }
                        ),
                        varTable,
                        new P("There are no variables to display.") { Visible = model.Variables.Count == 0 }
                    )
                );
            }

            /// <summary>
            /// Invoked through AJAX from a row's delete button; UpdateOnClose on that button
            /// re-renders varTable afterwards.
            /// </summary>
            [AjaxMethod, ForceManualTaskValidation]
            private static void DeleteReleaseVariable(int releaseId, string variableName)
            {
                // The application is taken from the stored release rather than from the client, so
                // the privilege check is scoped to the release's real application.
                var applicationId = DB.Releases_GetReleaseById(releaseId).Application_Id;

                // Privileges are validated before the delete call runs.
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageReleases_Edit, applicationId: applicationId);

                DB.Variables_DeleteReleaseVariable(releaseId, variableName);
            }
        }
        /// <summary>
        /// Deployables panel; it renders nothing at all when the application defines no
        /// deployables.
        /// </summary>
        private sealed class ReleaseDeployables : SimplePageControl
        {
            public ReleaseDeployables(ReleaseModel model)
            {
                if (!model.ApplicationModel.Deployables.Any())
                {
                    return;
                }

                // The list is identified by application id and release number, not by release id.
                var deployablesList = new ReleaseDeployablesList
                {
                    ApplicationId = model.Release.Application_Id,
                    ReleaseNumber = model.Release.Release_Number
                };

                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Included Deployables",
                            new ActionButtonContainer(
                                new ModalHyperLink
                                {
                                    InnerText = "edit",
                                    Href = EditReleaseDeployablesPage.BuildUrl(model.Release.Release_Id),
                                    RefreshOnClose = true
                                }
                            )
                            { Visible = model.CanManage }
                        ),
                        new StyledTable(new StyledTableRow(deployablesList))
                    )
                );
            }
        }
        /// <summary>
        /// Target dates panel with per-date edit and delete actions for managers; it queries the
        /// database directly.
        /// </summary>
        private sealed class ReleaseTargetDates : Div
        {
            public ReleaseTargetDates(ReleaseModel model)
            {
                var release = model.Release;
                var targetDates = DB.Releases_GetReleaseTargetDates(release.Release_Id);

                var canManage = model.CanManage;

                var table = new StyledTable();

                foreach (var t in targetDates)
                {
                    // The name cell is a modal edit link for managers and plain text for everyone
                    // else.
                    table.Rows.Add(
                        new StyledTableRow(
                            canManage
                                ? (ISimpleControl)new ModalHyperLink(EditReleaseTargetDatePage.BuildUrl(release.Release_Id, t.ReleaseTargetDate_Id), t.Target_Name)
                                : new Span(t.Target_Name),
                            t.Start_Date == t.End_Date
                                ? t.Start_Date.ToShortDateString()
                                : t.Start_Date.ToShortDateString() + " - " + t.End_Date.ToShortDateString(),
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.Create<int, int>(DeleteTargetDate, t.Release_Id, t.ReleaseTargetDate_Id),
                                    "Are you sure you want to delete this release target date? This action cannot be undone."
                                )
                                {
                                    UpdateOnClose = table
                                }
                            ) { Visible = canManage }
                        )
                    );
                }

                // With no target dates a single explanatory row keeps the table from rendering
                // empty.
                if (targetDates.Count == 0)
                {
                    table.Rows.Add(new StyledTableRow("There are no target dates assigned for this release."));
                }

                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Target Dates",
                            new ActionButtonContainer(
                                new ModalHyperLink
                                {
                                    InnerText = "create",
                                    Href = EditReleaseTargetDatePage.BuildUrl(release.Release_Id),
                                    RefreshOnClose = true
                                }
                            )
                            { Visible = canManage }
                        ),
                        table
                    )
                );
            }

            /// <summary>
            /// Deletes one target date after confirming that it belongs to the given release and
            /// that the user may edit that release's application.
            /// </summary>
            [AjaxMethod, ForceManualTaskValidation]
            private static void DeleteTargetDate(int releaseId, int releaseTargetDateId)
            {
                var release = DB.Releases_GetReleaseById(releaseId);
                // The target date id must appear among this release's own target dates; an id from
                // another release yields null here.
                var targetDate = DB.Releases_GetReleaseTargetDates(releaseId).FirstOrDefault(t => t.ReleaseTargetDate_Id == releaseTargetDateId);

                if (targetDate == null)
                {
                    // Throwing before the privilege check and the delete means a mismatched id
                    // never removes anything.
                    throw new InvalidOperationException("Release target not found for specified release.");
                }

                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageReleases_Edit, applicationId: release.Application_Id);

                DB.Releases_DeleteReleaseTargetDate(releaseTargetDateId);
            }
        }
        /// <summary>
        /// Lists each application configuration file with the version used by this release.
        /// </summary>
        private sealed class ReleaseConfiguratonFiles : Div
        {
            public ReleaseConfiguratonFiles(ReleaseModel model)
            {
                var release = model.Release;
                var releaseConfigFiles = model.ReleaseConfigurationFiles;

                // The panel is omitted only when the release pins no config files and the
                // application configuration turns the display off; either condition alone keeps
                // it.
                if (!releaseConfigFiles.Any() && !model.ApplicationModel.ApplicationConfiguration.DisplayConfigurationFiles)
                {
                    return;
                }

                // These two checks pick the heading link text: "manage", then "view", else
                // "details"; the link target is the same in every case.
                var canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageConfigFiles, applicationId: release.Application_Id);
                var canView = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewConfigFiles, applicationId: release.Application_Id);

                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Config File Versions",
                            new ActionButtonContainer(
                                new A(ConfigurationFileOverviewPage.BuildUrl(release.Application_Id), canManage ? "manage" : canView ? "view" : "details")
                            )
                        ),
                        new StyledTable(EnumerateRows(release, releaseConfigFiles))
                    )
                );
            }

            /// <summary>
            /// An iterator method, so the configuration-file query runs only when the returned
            /// sequence is enumerated, not when EnumerateRows is called.
            /// </summary>
            private IEnumerable<StyledTableRow> EnumerateRows(Releases_Slim release, IEnumerable<ReleaseConfigurationFiles> releaseConfigFiles)
            {
                var applicationConfigFiles = DB.ConfigurationFiles_GetConfigurationFiles(release.Application_Id);

                // GroupJoin keeps every application config file even when the release has no entry
                // for it; FirstOrDefault then gives that file's release entry or null.
                var items = applicationConfigFiles.ConfigurationFiles_Extended.GroupJoin(
                    releaseConfigFiles,
                    c => c.ConfigurationFile_Id,
                    rc => rc.ConfigurationFile_Id,
                    (c, rc) => new { ConfigFile = c, ReleaseConfigFile = rc.FirstOrDefault() }
                );

                // An application with no config files yields one message row and stops.
                if (!items.Any())
                {
                    yield return new StyledTableRow("There are no configuration files for this application.");
                    yield break;
                }

                foreach (var item in items)
                {
                    // A named file shows its name followed by its path in italics within
                    // parentheses; an unnamed file shows only the path.
                    var tr = new StyledTableRow(
                        !string.IsNullOrEmpty(item.ConfigFile.ConfigurationFile_Name)
                            ? new StyledTableCell(new Span(item.ConfigFile.ConfigurationFile_Name), " (", new I(item.ConfigFile.FilePath_Text), ")")
                            : new StyledTableCell(item.ConfigFile.FilePath_Text)
                    );
                    // The deployable name is appended to the first cell, after the name and path.
                    if (!string.IsNullOrEmpty(item.ConfigFile.Deployable_Name))
                    {
                        tr.Cells.First().Controls.Add(new LiteralHtml(" (" + item.ConfigFile.Deployable_Name + ")", true));
                    }

                    // A file that has never had a version gets one cell spanning two columns, so
                    // the row matches the version-plus-action layout of the others.
                    if (item.ConfigFile.LatestVersion_Version_Number == null)
                    {
                        tr.Cells.Add(new StyledTableCell(new InfoBlock("No versions") { BlockType = InfoBlockType.Plain, Solid = false }) { ColumnSpan = 2 });
                    }
                    else
                    {
                        // A null release entry means no version is pinned, so the latest version
                        // is shown and labelled "(latest)"; a pinned version 3 shows as "v3".
                        if (item.ReleaseConfigFile == null)
                        {
                            tr.Cells.Add(new StyledTableCell(new Span(item.ConfigFile.LatestVersion_Version_Number), new I(" (latest)")));
                        }
                        else
                        {
                            tr.Cells.Add(new StyledTableCell("v" + item.ReleaseConfigFile.Version_Number));
                        }

                        // The "set" link needs both ManageReleases_Edit and DeployConfigFiles on
                        // the file's own application.
                        tr.Cells.Add(new StyledTableCell(new ActionButtonContainer(new ModalHyperLink { InnerText = "set", Href = SetReleaseConfigurationFileVersion.BuildUrl(release.Release_Id, item.ConfigFile.ConfigurationFile_Id), Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageReleases_Edit, applicationId: item.ConfigFile.Application_Id) && WebUserContext.CanPerformTask(BuildMasterSecuredTask.DeployConfigFiles, applicationId: item.ConfigFile.Application_Id) })));
                    }

                    yield return tr;
                }
            }
        }
        /// <summary>
        /// Lists the change scripts recorded for this application and release number.
        /// </summary>
        private sealed class ChangeScripts : Div
        {
            public ChangeScripts(ReleaseModel model)
            {
                var release = model.Release;
                var table = new StyledTable();

                var scripts = DB.DatabaseChangeScripts_GetChangeScripts(release.Application_Id, release.Release_Number);
                foreach (var script in scripts)
                {
                    // The script link is visible only to users who can manage change scripts;
                    // without that right the row still exists but shows no link.
                    table.Rows.Add(
                        new StyledTableRow(
                            new A(ChangeScriptPage.BuildUrl(release.Application_Id, script.Script_Id), script.Script_Name)
                            {
                                Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageChangeScripts, applicationId: release.Application_Id)
                            },
                            new StyledTableCell()
                        )
                    );
                }

                // With no scripts the panel disappears entirely if the application hides
                // databases, and otherwise shows a message row spanning both columns.
                if (!scripts.Any())
                {
                    if (!model.ApplicationModel.ApplicationConfiguration.DisplayDatabases)
                    {
                        return;
                    }

                    table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no change scripts for this release.") { ColumnSpan = 2 }));
                }

                this.Controls.Add(new TitledContainer("SQL Scripts", table));
            }
        }
        /// <summary>
        /// Holds the cancel or purge action; restoring a cancelled release is handled by the cancel
        /// box on the page instead.
        /// </summary>
        private sealed class RestoreOrCancelBox : Div
        {
            public RestoreOrCancelBox(ReleaseModel model)
            {
                // Non-managers get an empty Div.
                if (!model.CanManage)
                {
                    return;
                }

                var release = model.Release;
                // Only an "Active" release can be cancelled here; any other status offers purge
                // instead.
                if (release.ReleaseStatus_Name == "Active")
                {
                    this.Controls.Add(
                        new ActionButtonContainer(
                            new OpenModalButtonLink
                            {
                                Href = CancelReleasePage.BuildUrl(release.Release_Id),
                                InnerText = "Cancel Release " + release.Release_Name,
                                ModalHeight = 300,
                                Class = "button solid red"
                            }
                        )
                    );
                }
                else
                {
                    // The purge right is checked without an application id, unlike the other task
                    // checks on this page.
                    if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageReleases_Purge))
                    {
                        return;
                    }

                    this.Controls.Add(
                        new ActionButtonContainer(
                            new OpenModalButtonLink(PurgeReleasePage.BuildUrl(release.Release_Id), "Purge Release " + release.Release_Name)
                            {
                                Class = "button solid red"
                            }
                        )
                    );
                }
            }
        }
    }
}
