/*
 * Renders the release template list for one application or for the shared global scope, choosing
 * the scope from the application id and the Global query argument. Every release template raft
 * item in that scope is loaded and parsed. Each item becomes one table row: parsed templates link
 * to their overview page and pipeline, and unparsable ones show the name with the error as a
 * tooltip. Temporary files are read once so each row can flag a pending editor draft, using the
 * working-file path scheme from ReleaseTemplateEditorPageBase. An Ajax method writes a default
 * template when the application has none.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using static Privobex.SDK;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [AllowGlobalAccess]
    [CanonicalUrl("/release-templates")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Viewing_ReleaseTemplates)]
    [PageTitle("Release Templates")]
    internal sealed class ListReleaseTemplatesPage : BuildMasterSimplePage, IApplicationHandler, ISecuredByApplicationShim
    {
        public ApplicationId ApplicationId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public bool Global { get; set; }

        /// <summary>
        /// Global is always written as a query argument, so the two tab links carry an explicit
        /// true or false.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId = default, bool global = false)
        {
            return BuildUrlBase<ListReleaseTemplatesPage>(applicationId, Arg("Global", global));
        }

        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        protected override void CreateChildControls()
        {
            // A global application id forces the global scope whatever Global says. Otherwise
            // Global=true switches to shared templates, while ApplicationId still identifies the
            // current application for links and permissions.
            var appIdInContext = this.ApplicationId.IsGlobal || Global ? ApplicationId.Global : this.ApplicationId;

            // Checked against this.ApplicationId rather than appIdInContext, so on the Global tab
            // the right to manage comes from the current application.
            var canManage = User.CanPerformTask(BuildMasterSecuredTask.Managing_ReleaseTemplates, applicationId: this.ApplicationId);

            // Fetched once here and reused by every row's draft check instead of querying per row.
            var temporaryFiles = DB.TemporaryFiles_GetFiles();

            var releaseTemplates = RaftItems.GetItems(appIdInContext, RaftItemType.ReleaseTemplate)
                .Select(data =>
                {
                    // Failures reported in result.Error and thrown exceptions both end up as a
                    // tuple with a null template, so one broken item becomes an error row instead
                    // of failing the whole page.
                    try
                    {
                        var result = ReleaseTemplate.LoadFromRaftItem(data);
                        return (Data: data, ReleaseTemplate: (ReleaseTemplate?)result.ReleaseTemplate, Error: result.Error);
                    }
                    catch (Exception ex)
                    {
                        return (Data: data, ReleaseTemplate: null, Error: ex.Message);
                    }
                })
                .ToList();

            var table = new StyledTable(
                new StyledTableHeaderRow("Name", "Pipeline", "Last Modified", ""),
                releaseTemplates.Select(t =>
                {
                    var raftItem = t.Data;
                   
                    // A draft exists when some temporary file's name equals the working-file path
                    // the editor writes for this raft item id.
                    var hasDraft = temporaryFiles.Any(f => ReleaseTemplateEditorPageBase.GetWorkingFilePath(raftItem.RaftItemId) == f.File_Name);

                    object lastModifiedBlock;

                    // Only versioned raft items link their timestamp to the version history page.
                    if (raftItem.SupportsVersioning)
                    {
                        lastModifiedBlock = new A(ListRaftItemVersionsPage.BuildUrl(raftItem.RaftItemId), WUtil.FormatFriendlyUserActionTime(raftItem.ModifiedByUser, raftItem.LastWriteTime.UtcDateTime));
                    }
                    else
                    {
                        lastModifiedBlock = WUtil.FormatFriendlyUserActionTime(raftItem.ModifiedByUser, raftItem.LastWriteTime.UtcDateTime);
                    }

                    // Unparsable item: the name is wrapped in an error block with the message as
                    // its title, the pipeline column shows "-", and delete is the only action
                    // left.
                    if (t.ReleaseTemplate == null)
                    {
                        return new StyledTableRow(
                            InfoBlock.Error(new Span(t.Data.Name) { Attributes = { { "title", "Error: " + t.Error } } }),
                            "-",
                            lastModifiedBlock,
                            new ActionButtonContainer
                            {
                                new SmallDeleteButton
                                {
                                    Href = DeleteReleaseTemplatePage.BuildUrl(t.Data.RaftItemId),
                                    Visible = canManage
                                }
                            }
                        );
                    }
                    else
                    {
                        // The name is scoped relative to appIdInContext and the link is secured by
                        // Managing_ReleaseTemplates. The pencil span is shown only when hasDraft
                        // is true.
                        return new StyledTableRow(
                                new StyledTableCell(
                                        new Span("🖉 ") { Visible = hasDraft, Title = "Draft in Progress" },
                                        new A(ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, t.Data.RaftItemId), t.Data.GetScopedName(appIdInContext)).ToSecuredLink(BuildMasterSecuredTask.Managing_ReleaseTemplates, this.ApplicationId)
                                ),
                                GetPipelineBlock(t.ReleaseTemplate, appIdInContext),
                                lastModifiedBlock,
                                new ActionButtonContainer {new SmallDeleteButton {Href = DeleteReleaseTemplatePage.BuildUrl(t.Data.RaftItemId), Visible = canManage}}
                            );
                    }
                }),
                new StyledTableRow(new StyledTableCell("There are no release templates.") { ColumnSpan = 4 }) { Visible = releaseTemplates.Count == 0 }
            );

            // The default-template info box appears only outside the global scope, for users who
            // can manage templates, when no default template name is configured and no template is
            // named exactly "Default" (ordinal, case-sensitive).
            this.MainContent.Add(
                new BuildMasterBanner(this.ApplicationId, this.Title)
                {
                    { "Release Templates", BuildUrl(this.ApplicationId, false) }
                },
                new ContentContainer
                {
                    new SolidTabs(
                        new Privobex.Web.Controls.Layout.Tab("Application", BuildUrl(this.ApplicationId, false), selected: !Global),
                        new Privobex.Web.Controls.Layout.Tab("Global (Shared)", BuildUrl(this.ApplicationId, true), selected: Global))
                    {
                        // Tabs are hidden when the page itself is in the global context, because
                        // there is no application tab to switch to.
                        Visible =!this.ApplicationId.IsGlobal
                    },
                    new TitledContainer(
                        new TitledContainerHeading("All Release Templates", new ActionButtonContainer(new ModalHyperLink(CreateReleaseTemplatePage.BuildUrl(appIdInContext), "create")) { Visible = canManage }),
                        new InfoBox(InfoBoxType.Info, "There is no default release template, which means you will have to select the initial pipeline for each release, and you ",
                            "won't be able to prompt for variables when creating or deploying builds. Learn more by reading the ",
                            PrivobexDocsLink.ReleaseTemplates("Release Templates Documentation"), ".",
                            new ActionButtonContainer(new Privobex.Web.Controls.ButtonLinks.ActionButtonLink(ActionHandlerDirective.CreateAsync<int>(CreateDefaultTemplate, appIdInContext.Id), "Create Default Release Template") { RefreshOnClose = true })
                        ) { Visible = !appIdInContext.IsGlobal && canManage && string.IsNullOrEmpty(ApplicationConfiguration.TryCreate(this.ApplicationId)?.DefaultReleaseTemplateName) && !releaseTemplates.Any(t => t.Data.Name.Equals("Default", StringComparison.Ordinal)) },
                        table),
                    new ActionButtonContainer(new Privobex.Web.Controls.ButtonLinks.OpenModalButtonLink(CreateReleaseTemplatePage.BuildUrl(appIdInContext), "Create Release Template")) { Visible = canManage }
                }
            );
        }

        /// <summary>
        /// Manual task validation means the privilege check happens inside the method, against the
        /// appId the client sends.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static async Task CreateDefaultTemplate(int appId)
        {
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Managing_ReleaseTemplates, applicationId: appId);
            // Without a configured default name the template is called "Default". With no
            // application pipelines, the pipeline name below falls back to "Release", giving a
            // template "Default" that uses pipeline "Release".
            var name = AH.CoalesceString(ApplicationConfiguration.TryCreate(appId)?.DefaultReleaseTemplateName, "Default");
            var pipeline = PipelineCache.GetApplicationPipelines(appId).FirstOrDefault();

            // Stored as indented JSON in the application's scope under the chosen name; overriding
            // the pipeline is restricted.
            await RaftItems.WriteItemAsync(
                RaftItemType.ReleaseTemplate,
                appId,
                name,
                JsonConvert.SerializeObject(
                    new ReleaseTemplate
                    {
                        Name = name,
                        Pipeline = pipeline?.Name ?? "Release",
                        RestrictOverridePipeline = true
                    },
                    Formatting.Indented
                )
            );
        }

        /// <summary>
        /// Resolves the template's pipeline name as a pipeline raft item id in the given scope. If
        /// it can't be parsed, an empty literal leaves the cell blank.
        /// </summary>
        private static object GetPipelineBlock(ReleaseTemplate obj, ApplicationId applicationId)
        {
            var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, applicationId, obj.Pipeline);
            if (pipelineId == null)
                return new LiteralHtml();

            return new PipelineHyperlink(pipelineId);
        }

        /// <summary>
        /// Adds the page-specific stylesheet next to the page.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/releasetemplates/listreleasetemplatespage.cs.css"));
        }
    }
}
