/*
 * Renders a modal form that creates a build for one application, optionally advancing it to the
 * first stage of its pipeline. CreateChildControls reads the application, its cached data and
 * configuration, then works out the release and pipeline from the query string. It may show a
 * warning and stop early, or redirect. Changing the release or pipeline picker redirects back to
 * this page with new query arguments, so the whole form is rebuilt around each choice. The Create
 * Build button creates the build inside a transaction, may promote and deploy it, and closes the
 * modal on success; on failure it rolls back and shows the error box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.Extensibility.VariableTemplates;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    using Applications = Privobex.BuildMaster.Applications;
    using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

    /// <summary>
    /// The page is reached at this canonical URL, opens as a modal of at least 640 by 480, and
    /// requires the build-create workflow task.
    /// </summary>
    [CanonicalUrl("/builds/create")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [SecuredTaskRequired(BuildMasterSecuredTask.BuildCreateWorkflow)]
    internal sealed class CreateBuildPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Required argument; every lookup on the page is keyed on this application id.
        /// </summary>
        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int ApplicationId { get; set; }
        /// <summary>
        /// When empty, the release is chosen by the rules in CreateChildControls; when it names no
        /// active release, the page redirects without it.
        /// </summary>
        [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }
        /// <summary>
        /// Read only when no release is selected, because a selected release supplies its own
        /// pipeline.
        /// </summary>
        [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public string PipelineName { get; set; }

        /// <summary>
        /// Hands the application id to the application-scoped security check as a nullable int.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        /// <summary>
        /// The environment query runs only when Value is read, which GetEnvironmentId does for each
        /// target it checks.
        /// </summary>
        private Lazy<IEnumerable<Environments_Extended>> environments => new Lazy<IEnumerable<Environments_Extended>>(() => DB.Environments_GetEnvironments());

        /// <summary>
        /// Public callers can set only the application and the release; the pipeline argument is
        /// always null here, e.g. BuildUrl(5, "1.2") carries ApplicationId 5 and ReleaseNumber 1.2.
        /// </summary>
        public static string BuildUrl(int applicationId, string releaseNumber = null) => BuildUrl(applicationId, releaseNumber, null);
        /// <summary>
        /// Also carries the pipeline name, which the pickers on this page need when they redirect.
        /// </summary>
        private static string BuildUrl(int applicationId, string releaseNumber, string pipelineName)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<CreateBuildPage>(
                Arg(nameof(ApplicationId), applicationId),
                Arg(nameof(ReleaseNumber), releaseNumber),
                Arg(nameof(PipelineName), pipelineName)
            );
        }
        protected override void CreateChildControls()
        {
            // This context serves only the reads made while rendering; the button handler opens
            // its own context for the write.
            using (var db = new DB.Context())
            {
                var app = new ApplicationModel(this.ApplicationId, db);
                var appData = ApplicationCache.GetApplication(this.ApplicationId);
                // A default configuration stands in when none can be created from the application
                // data.
                var appConfiguration = Applications.ApplicationConfiguration.TryCreate(appData) ?? new Applications.ApplicationConfiguration();

                this.Title = "Create " + appData.Application_Name + " Build";

                // When releases are required and none is active, the page shows a link to create
                // one that returns to this exact URL, then stops without building the form.
                if (appConfiguration.ReleaseUsage == Applications.ReleaseUsageSettings.ReleasesRequired && app.ActiveReleases.Count == 0)
                {
                    this.MainContent.Add(
                        new InfoBox(
                            InfoBoxType.Warning,
                            new SimpleHtml.B("There are no active releases."),
                            new SimpleHtml.P("You need to ", new SimpleHtml.A(SelectReleaseTemplatePage.BuildUrl(this.ApplicationId, returnUrl: this.Context.Request.RawUrl), "create a release"), " before you can create a build.")
                        ),
                        new ActionButtonContainer(
                            new CloseModalButtonLink()
                        )
                    );
                    return;
                }

                ReleaseModel selectedRelease = null;
                // With no release given, the first active release is preselected, unless releases
                // are optional and the picker shows "no release"; an unknown release number
                // redirects to the same page without one.
                if (app.ActiveReleases.Count > 0)
                {
                    if (string.IsNullOrEmpty(this.ReleaseNumber))
                    {
                        if (appConfiguration.ReleaseUsage != Applications.ReleaseUsageSettings.ReleasesOptional)
                            selectedRelease = new ReleaseModel(app.ActiveReleases.First(), db);
                    }
                    else
                    {
                        // Matching ignores case, so a query value of rel-a selects an active
                        // release numbered REL-A.
                        var rel = app.ActiveReleases.FirstOrDefault(r => string.Equals(this.ReleaseNumber, r.Release_Number, StringComparison.OrdinalIgnoreCase));
                        if (rel == null)
                        {
                            // The redirect drops both the release and the pipeline, so the page
                            // then applies the default release rule.
                            this.Context.Response.RedirectAndCompleteRequest(BuildUrl(this.ApplicationId));
                            return;
                        }
                        selectedRelease = new ReleaseModel(rel, db);
                    }
                }

                // An empty result, replaced below by whichever lookup applies.
                var selectedPipeline = new PipelineLoadResults();
                if (selectedRelease == null)
                {
                    if (string.IsNullOrEmpty(this.PipelineName))
                    {
                        // Only valid pipelines that the application can reach count; with none, a
                        // warning links to the pipeline list in a new tab and the form is not
                        // shown.
                        var pipelines = PipelineCache.GetPipelinesAccessibleToApplication(this.ApplicationId).Where(v => v.Valid).ToList();
                        if (!pipelines.Any())
                        {
                            this.MainContent.Add(
                                InfoBox.Warning(new SimpleHtml.B("There are no active pipelines."),new SimpleHtml.P("You need to ", new SimpleHtml.A(Pipelines.ListPipelinesPage.BuildUrl(this.ApplicationId), "create a pipeline"){Target="_blank"}, " before you can create a build.")),
                                new ActionButtonContainer(
                                    new CloseModalButtonLink()
                                )
                            );
                            return;
                        }

                        // The pipeline of the application's most recent build (a limit of one) is
                        // preferred; if it no longer exists, the first valid pipeline is used
                        // instead.
                        var latestBuild = DB.Builds_GetBuildsSlim(this.ApplicationId, null, null, 1).FirstOrDefault();
                        if (latestBuild != null)
                        {
                            selectedPipeline = PipelineCache.GetPipeline(this.ApplicationId, latestBuild.Pipeline_Name);
                        }
                        if (!selectedPipeline.Exists)
                        {
                            selectedPipeline = pipelines.FirstOrDefault();
                        }
                    }
                    else
                    {
                        // An explicit pipeline name has to load as valid, otherwise an exception
                        // ends rendering.
                        selectedPipeline = PipelineCache.GetPipeline(this.ApplicationId, this.PipelineName);
                        if (!selectedPipeline.Valid)
                        {
                            throw new ArgumentNullException(nameof(this.PipelineName));
                        }
                    }
                }
                else
                {
                    // The release fixes the pipeline; an invalid one shows its load error and no
                    // form.
                    selectedPipeline = selectedRelease.PipelineLoadResults;
                    if (!selectedPipeline.Valid)
                    {
                        this.MainContent.Add(InfoBox.Error("Invalid Release Pipeline: ", selectedPipeline.Error));
                        return;
                    }
                }

                // Hidden until the button handler fills it with a failure message.
                var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

                // Offers a no-release choice only when releases are optional, and starts on the
                // release number from the query string.
                var txtReleaseNumber = new Web.Controls.ReleasePicker(app.ActiveReleases)
                {
                    ApplicationId = this.ApplicationId,
                    OnlyActiveReleases = true,
                    ShowCreateOption = true,
                    ShowNoReleaseOption = appConfiguration.ReleaseUsage == Applications.ReleaseUsageSettings.ReleasesOptional,
                    SelectedReleaseNumber = this.ReleaseNumber
                };
                txtReleaseNumber.AutoPostBack = true;
                // Selecting a release reloads the page for that release; an empty selection
                // becomes null, so no release is passed.
                txtReleaseNumber.SelectedValueChangedAsync = () =>
                {
                    this.RedirectAndCompleteRequest(BuildUrl(this.ApplicationId, releaseNumber: txtReleaseNumber.SelectedValue.NullIf(string.Empty), null));
                    return PrivobexLib.NullTask;
                };
                // Left blank, the build number is chosen automatically; at most 50 characters.
                var txtBuildNumber = new Privobex.Web.Controls.AhTextInput
                {
                    Placeholder = "auto",
                    MaxLength = 50
                };
                // Starts on the resolved pipeline; choosing another reloads the page with that
                // pipeline and no release.
                var ddlPipeline = new Controls.PipelinePicker(this.ApplicationId, selectedPipeline.PipelineId);
                ddlPipeline.AutoPostBack = true;
                ddlPipeline.SelectedValueChangedAsync = () =>
                {
                    this.RedirectAndCompleteRequest(BuildUrl(this.ApplicationId, releaseNumber: null, pipelineName: ddlPipeline.SelectedValue.NullIf(string.Empty)));
                    return PrivobexLib.NullTask;
                };

                // Null when no pipeline was loaded or the pipeline has no stages.
                var firstStage = selectedPipeline.Pipeline?.Stages?.FirstOrDefault();

                // The checks run in order and the first match sets the message, e.g. a stage that
                // needs approvals and also has a target the user cannot deploy to shows only the
                // approvals message; when none match, the warning is hidden and advancing is
                // allowed.
                var ctlPreventDeployToFirstStage = InfoBlock.Warning();
                if (firstStage == null)
                {
                    ctlPreventDeployToFirstStage.InnerText = "The pipeline has no first stage to advance to.";
                }
                else if (firstStage.Gate.HasApprovals)
                {
                    ctlPreventDeployToFirstStage.InnerText = "Approvals are required before advancing to the first pipeline stage; you can deploy or force the build after creating it.";
                }
                else if (selectedRelease?.ReleaseTemplate?.GetDeployVariables(firstStage?.Name)?.Any() == true)
                {
                    ctlPreventDeployToFirstStage.InnerText = "Deployment variable input is required before advancing to the first pipeline stage; you can deploy after creating the build.";
                }
                else if (firstStage.Targets.Any(
                            t => !WebUserContext.CanPerformTask(
                                BuildMasterSecuredTask.Builds_Deploy,
                                null,
                                this.ApplicationId,
                                this.GetEnvironmentId(t.EnvironmentName),
                                null
                            )
                        )
                    )
                {
                    ctlPreventDeployToFirstStage.InnerText = "The \"Builds_Deploy\" task is required for all environments to advanced to the first pipeline stage; you can deploy after creating the build.";
                }
                else
                {
                    ctlPreventDeployToFirstStage.Visible = false;
                }

                // Checked by default whenever advancing is allowed; the label names the first
                // stage.
                var chkDeployToFirstStage = new Privobex.Web.Controls.AhCheckboxInput
                { 
                    LabelText = "Automatically advance to " + firstStage?.Name + " stage",
                    Checked = !ctlPreventDeployToFirstStage.Visible
                };

                // The template name is the first one set among the release's template, the
                // application's default template and "Default".
                var defaultReleaseTemplateName = AH.CoalesceString(selectedRelease?.Release?.ReleaseTemplate_Name, Applications.ApplicationConfiguration.TryCreate(this.ApplicationId)?.DefaultReleaseTemplateName, "Default");
                var template = Applications.ReleaseTemplate.LoadFromRaft(this.ApplicationId, defaultReleaseTemplateName).ReleaseTemplate;
                // Prompts for the template's build variables, or for none when no template loads;
                // the context includes the release id when a release is selected.
                var ctlVariables = new Controls.Variables.VariablePrompts(template?.GetBuildVariables() ?? Enumerable.Empty<Applications.TemplateVariable>(), new VariableTemplateContext(this.ApplicationId, selectedRelease?.ReleaseId, null, null));

                var btnCreateBuild = new PostBackButtonLink
                {
                    InnerText = "Create Build",
                    ClickAsync = async () =>
                    {
                        using (DB.Context context = new DB.Context())
                        {
                            try
                            {
                                // The build is created in this transaction, and it is committed
                                // only after promotion, deployment and closing the modal have all
                                // succeeded.
                                context.BeginTransaction();

                                // When releases are not supported, no release number is passed
                                // even if the picker holds one; an empty selection also becomes
                                // null.
                                string releaseNumber = appConfiguration.ReleaseUsage == Applications.ReleaseUsageSettings.ReleasesNotSupported ? null : txtReleaseNumber.SelectedValue.NullIf(string.Empty);
                                // Surrounding spaces are trimmed, and a blank value becomes null,
                                // leaving numbering to CreateBuildAsync.
                                string buildNumber = txtBuildNumber.Value?.Trim().NullIf(string.Empty);
                                // The pipeline is passed as an id relative to this application.
                                string pipelineName = selectedPipeline.ToAppRelativeId(this.ApplicationId);

                                var variableValues = ctlVariables.GetVariableValues();

                                var build = await BuildModel.CreateBuildAsync(this.ApplicationId, releaseNumber, buildNumber, pipelineName, variableValues, context);
                                // Advances only when it was allowed at render time and the box is
                                // still checked; Stages[0] is the same stage as firstStage.
                                if (!ctlPreventDeployToFirstStage.Visible && chkDeployToFirstStage.Checked)
                                {
                                    int pipelineStageId = await build.PromoteBuildAsync(selectedPipeline.Pipeline.Stages[0].Name);
                                    int executionId = await build.DeployBuildAsync(pipelineStageId);

                                    // After deploying, the modal closes to the running execution;
                                    // otherwise it closes to the new build's overview.
                                    this.CloseModalWindow(Executions.ExecutionInProgressPage.BuildUrl(executionId));
                                }
                                else
                                {
                                    this.CloseModalWindow(BuildOverviewPage.BuildUrl(this.ApplicationId, build.BuildId));
                                }

                                context.CommitTransaction();
                            }
                            catch (Exception ex)
                            {
                                // Undoes the transaction, shows the message in the error box and
                                // logs the full exception under the HTTP category.
                                context.RollbackTransaction();

                                ctlError.Controls.Add(
                                    new SimpleHtml.P("Could not create build: " + ex.Message),
                                    new SimpleHtml.P("See the error log for details.")
                                );
                                ctlError.Visible = true;

                                Logger.Error($"Could not create build: {ex.Message}", "HTTP", ex.ToString(), ex);
                            }
                        }
                    }
                };

                // The release field is hidden when releases are not supported; with a release
                // selected, the pipeline is shown as a disabled link instead of a picker, because
                // the release fixes it.
                this.MainContent.Add(
                    ctlError,
                    new SlimFormField("Release:", txtReleaseNumber) { Visible = appConfiguration.ReleaseUsage != Applications.ReleaseUsageSettings.ReleasesNotSupported },
                    new SlimFormField("Build number:", txtBuildNumber)
                    {
                        HelpText = "By default, BuildMaster will automatically increment the build number based on the application's build number scheme."
                    },
                    (selectedRelease == null) ?
                    new SlimFormField("Pipeline:", ddlPipeline) : new SlimFormField("Pipeline:",
                        new Controls.PipelineHyperlink(selectedPipeline, null) { Enabled = false }
                    ),
                    new SlimFormField(   
                        "Options:", 
                        new SimpleHtml.Div(chkDeployToFirstStage) { Visible = !ctlPreventDeployToFirstStage.Visible },
                        ctlPreventDeployToFirstStage
                    )
                );
                this.MainContent.Add(
                    new SlimFormField("Deployables:", string.Join(", ", selectedRelease?.ReleaseDeployables.Select(d => d.Deployable_Name) ?? Enumerable.Empty<string>()))
                    {
                        // Shown whenever the application has any deployables, listing those of the
                        // selected release, or nothing when no release is selected.
                        Visible = app.Deployables.Count > 0
                    },
                    ctlVariables,
                    new ActionButtonContainer(btnCreateBuild, new CloseModalButtonLink())
                );
            }
        }

        /// <summary>
        /// Finds the environment by name, ignoring case, and returns its id, or null when nothing
        /// matches; SingleOrDefault throws if more than one name matches.
        /// </summary>
        private Nullable<int> GetEnvironmentId(string name)
        {
            return this.environments.Value.SingleOrDefault(e => e.Environment_Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Environment_Id;
        }
    }
}
