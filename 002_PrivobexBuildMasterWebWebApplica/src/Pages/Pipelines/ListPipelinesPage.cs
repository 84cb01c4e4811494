/*
 * A page that lists either one application's pipelines or the global shared pipelines, depending
 * on the Global flag. Before reading, it clears the matching cache entry, so the table shows the
 * current stored definitions. It loads the temporary-file list once and uses it to mark each
 * pipeline that has a pending editor draft. Each row links to the pipeline, shows its load error
 * or else its description, and links to its version history. The create button is shown only to
 * users who may edit pipelines for the routed application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using static Privobex.AH;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [AllowGlobalAccess]
    [CanonicalUrl("/pipelines")]
    internal sealed class ListPipelinesPage : BuildMasterSimplePage, IApplicationHandler, IPrivilegesValidator
    {
        public ApplicationId ApplicationId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public bool Global { get; set; }

        /// <summary>
        /// Global is always added to the URL, so the two tab links differ only in that flag.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId = default, bool global = false) => BuildUrlBase<ListPipelinesPage>(applicationId, Arg("Global", global));

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        protected override void CreateChildControls()
        {
            // The Global flag overrides the routed application. For example, with application 5
            // and Global=true, applicationId becomes the global id, while this.ApplicationId stays
            // 5 for the title, banner, tabs and permission check.
            var applicationId = this.Global?ApplicationId.Global:this.ApplicationId;

            IEnumerable<PipelineLoadResults> pipelines;
            if (applicationId.IsGlobal)
            {
                // Invalidating first makes the following read reload the definitions, so pipelines
                // changed since the last request appear. The two true arguments are passed the
                // same way in both branches.
                PipelineCache.InvalidateGlobals();
                pipelines = PipelineCache.GetGlobalPipelines(true, true);
                this.Title = "Global Pipelines";
            }
            else
            {
                // The title uses the routed application's name, not the effective applicationId.
                this.Title = $"{this.ApplicationId.Name} Pipelines";
                PipelineCache.InvalidateApplication(this.ApplicationId);
                pipelines = PipelineCache.GetApplicationPipelines(this.ApplicationId, true, true);
            }

            // The list is fetched once and reused for every row's draft check, rather than queried
            // per pipeline.
            var temporaryFiles = DB.TemporaryFiles_GetFiles();

            this.MainContent.Add(
                new BuildMasterBanner(this.ApplicationId.Id, "Pipelines"),
                new ContentContainer(
                    new SolidTabs(
                        new Tab(
                            text: "Application",
                            url: BuildUrl(this.ApplicationId, global: false),
                            selected: !this.Global
                        ),
                        new Tab(
                            text: "Global (Shared)",
                            url: BuildUrl(this.ApplicationId, global: true),
                            selected: this.Global
                        )
                    )
                    {
                        // The tabs are hidden when the page is not tied to an application, because
                        // there is then no application tab to switch back to.
                        Visible = !ApplicationId.IsGlobal
                    },
                    new StyledTable(
                        new StyledTableHeaderRow("Pipeline Name", "Description", "Last Modified"),
                        pipelines.Select(r => new StyledTableRow(
                            new StyledTableCell(
                                new Span("🖉 ")
                                {
                                    Title = "Draft in Progress",
                                    Visible = temporaryFiles.Any(f => PipelineEditorPage.GetWorkingFilePath(r.PipelineId) == f.File_Name)
                                },
                                new PipelineHyperlink(r, this.ApplicationId)
                            ),
                            CoalesceString(r.Error, r.Pipeline?.Description, "N/A"),
                            new A(ListRaftItemVersionsPage.BuildUrl(r.PipelineId), WUtil.FormatFriendlyUserActionTime(r.ModifiedByUser, r.LastWriteTime.UtcDateTime, DateTimeFormat.Long))
                        )),
                        new StyledTableRow("There are no pipelines configured.", "") { Visible = !pipelines.Any() }
                    ),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(CreatePipelinePage.BuildUrl(applicationId, this.ApplicationId), "Create Pipeline")
                    )
                    {
                        // Permission is checked against the routed application, while the create
                        // URL receives both the effective id (which may be global) and the routed
                        // one.
                        Visible = WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.EditPipelines, applicationId: this.ApplicationId)
                    }
                )
            );
        }
    }
}
