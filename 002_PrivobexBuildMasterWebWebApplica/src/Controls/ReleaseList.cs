/*
 * Renders a sortable table of releases inside a titled container, linking each release's
 * application, release page, latest build, pipeline and latest execution. The release query runs
 * lazily on the first read of Releases, using the filter properties as they stand then.
 * InitializeAsync triggers that read while building rows, so the filters must be set before it
 * runs. Rows are limited to releases the current user may launch, and a document-ready script
 * binds the stupidtable plugin for client-side column sorting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ReleaseList : Div
    {
        /// <summary>
        /// Deferred so that filters set after construction, e.g. by an object initializer, still
        /// reach Releases_GetReleases; the result is cached after the first read, so later property
        /// changes do not refetch.
        /// </summary>
        private Lazy<IList<Releases_Extended>> getReleases;

        public ReleaseList()
        {
            this.IsIdRequired = true;

            this.getReleases = new Lazy<IList<Releases_Extended>>(
                () => DB.Releases_GetReleases(
                    ApplicationId,
                    ReleaseStatus,
                    PipelineName,
                    DeployableName,
                    Count
                )
            );
        }

        public IList<Releases_Extended> Releases => this.getReleases.Value;

        public string ReleaseStatus { get; set; }
        public string PipelineName { get; set; }
        public string DeployableName { get; set; }
        public int? ApplicationId { get; set; }
        public int? ApplicationGroupId { get; set; }
        public bool ShowApplicationName { get; set; }
        /// <summary>
        /// Caps the number of releases requested at 25 unless set; null requests all of them and
        /// switches the heading wording.
        /// </summary>
        public int? Count { get; set; } = 25;

        /// <summary>
        /// Supplies the stupidtable script that the document-ready block at the end calls.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            return new ClientResource[]
            {
                WebResources.stupidtable
            };
        }
        protected async override Task InitializeAsync()
        {
            await base.InitializeAsync();

            // Releases the user may not launch are dropped, not shown disabled. Cells follow the
            // six header cells in order. The latest deployment cell sorts on its start date in the
            // "s" format, whose fixed-width, year-first layout makes string order match time
            // order. Releases without an execution use DateTime.MinValue, so they sort first when
            // ascending.
            var release_rows = from release in this.Releases
                               where WebUserContext.CanPerformTask(BuildMasterSecuredTask.Launch_Releases, applicationId: release.Application_Id)
                               select new StyledTableRow(
                                   new StyledTableCell(new SecuredLink
                                   {
                                       Text = release.Application_Name,
                                       NavigateUrl = ApplicationOverviewPage.BuildUrl(release.Application_Id),
                                       Tasks = new[] { BuildMasterSecuredTask.Launch_Releases },
                                       ApplicationId = release.Application_Id
                                   })
                                   {
                                       // Hidden together with the "Application" header cell so the
                                       // columns stay aligned.
                                       Visible = this.ShowApplicationName
                                   },
                                   new StyledTableCell(
                                       new InfoBlock(
                                           new SecuredLink
                                           {
                                               Text = release.Release_Name,
                                               NavigateUrl = ReleaseOverviewPage.BuildUrl((ApplicationId)release.Application_Id, release.Release_Id),
                                               Tasks = new[] { BuildMasterSecuredTask.Launch_Releases },
                                               ApplicationId = release.Application_Id
                                           })
                                       {
                                           // Colours the release by status: "Active" is
                                           // processing, "Deployed" success, "Cancelled" error,
                                           // and any other status plain information.
                                           BlockType =
                                                release.ReleaseStatus_Name == "Active" ? InfoBlockType.Processing
                                                : release.ReleaseStatus_Name == "Deployed" ? InfoBlockType.Success
                                                : release.ReleaseStatus_Name == "Cancelled" ? InfoBlockType.Error
                                                : InfoBlockType.Information,
                                           Solid = false
                                       }
                                        )
                                   {
                                       Attributes = { { "data-sort-value", release.Release_Sequence.ToString() } } // sort on release sequence so that we get the right order
                                   },
                                   new StyledTableCell(
                                   release.Latest_Build_Id == null
                                       ? (object)new I("(none)")
                                       : (object)new SecuredLink
                                       {
                                           // Reached only when Latest_Build_Id is set; a release
                                           // without a latest build shows "(none)" instead.
                                           Text = "#" + release.Latest_Build_Number,
                                           NavigateUrl = BuildOverviewPage.BuildUrl((ApplicationId)release.Application_Id, release.Latest_Build_Id.Value),
                                           Tasks = new[] { BuildMasterSecuredTask.Launch_Releases },
                                           ApplicationId = release.Application_Id
                                       }
                                   ),
                                   new PipelineHyperlink((ApplicationId)release.Application_Id, release.Pipeline_Name),
                                   release.Furthest_PipelineStage_Name == null
                                        ? (object)new I("(none)")
                                        : new Span(release.Furthest_PipelineStage_Name),
                                   new StyledTableCell(GetConflatedExecutionLink(release))
                                   {
                                       Attributes =
                                       {
                                           { "data-sort-value", (release.Latest_Execution_Start_Date ?? DateTime.MinValue).ToString("s") }
                                       }
                                   }
                               );

            // For example, Count 25 and ReleaseStatus "Active" give "Latest 25 Active Releases",
            // while a null Count gives "All Active Releases".
            var title = (this.Count == null ? "All " + this.ReleaseStatus + " Releases" : string.Format("Latest {0} {1} Releases", this.Count, this.ReleaseStatus));
            // The resequence and create links show only for a single-application list whose
            // templates the user may manage. Without ApplicationId the URLs are still built from 0
            // but stay hidden.
            var userHasReleaseLaunchPermissions = ApplicationId != null && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Manage_Release_Templates, applicationId: this.ApplicationId.GetValueOrDefault());

            this.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        title,
                        new ActionButtonContainer(
                            new A(
                                ResequenceReleasesPage.BuildUrl(this.ApplicationId.GetValueOrDefault()),
                                "resequence"
                            ),
                            " | ",
                            new ModalHyperLink(
                                SelectReleaseTemplatePage.BuildUrl((ApplicationId)this.ApplicationId.GetValueOrDefault()),
                                "create"
                            )
                        )
                        {
                            Visible = userHasReleaseLaunchPermissions
                        }
                    ),
                    new StyledTable(
                        new StyledTableHeaderRow(
                            new StyledTableHeaderCell("Application")
                            {
                                Attributes =
                                {
                                    { "data-sort", "string" }
                                },
                                Visible = this.ShowApplicationName
                            },
                            new StyledTableHeaderCell("Release")
                            {
                                Attributes =
                                {
                                    { "data-sort", (this.ApplicationId != null ? "int" : null) } // if releases are all from one application, we can sort on the sequence
                                }
                            },
                            new StyledTableHeaderCell("Latest Build"),
                            new StyledTableHeaderCell("Pipeline")
                            {
                                Attributes =
                                {
                                    { "data-sort", "string" }
                                }
                            },
                            new StyledTableHeaderCell("Furthest Stage")
                            {
                                Attributes =
                                {
                                    { "data-sort", "string" }
                                }
                            },
                            new StyledTableHeaderCell("Latest Deployment")
                            {
                                Attributes =
                                {
                                    { "data-sort", "string" }
                                }
                            }
                        ),
                        release_rows,
                        new StyledTableRow(
                            new StyledTableCell("There are no releases matching the specified criteria.")
                            {
                                ColumnSpan = ShowApplicationName ? 6 : 5
                            }
                        )
                        {
                            // Visibility follows the count of fetched releases, taken before
                            // permission filtering; the cell spans six columns, or five when the
                            // application column is hidden.
                            Visible = this.Releases.Count == 0
                        }
                    )
                ),
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // Selects the table inside this control's element by its required ID; the
                    // ajaxSuccess handler fires after any successful request on the page, not only
                    // this control's.
                    w.Write(@"
function bindTable() {
    $('#" + this.ID + @" table').stupidtable();
}

// when PartialRender replaces the table, the stupidtable binding is lost; 
// rebind whenever there is a successful ajax request
$(document).ajaxSuccess(function(){
    bindTable();
});

bindTable();
");
                })
            );
        }

        /// <summary>
        /// Returns "(none)" unless both the execution ID and start date exist. Otherwise it returns
        /// the formatted start time in a status-coloured block, linked to the execution details
        /// page only when the user may view executions for that application and environment.
        /// </summary>
        private static object GetConflatedExecutionLink(Releases_Extended r)
        {
            if (r.Latest_Execution_Id == null || r.Latest_Execution_Start_Date == null)
            {
                return new I("(none)");
            }

            var canViewExecutions = WebUserContext.CanPerformTask(
                BuildMasterSecuredTask.BuildMaster_View_Executions,
                applicationId: r.Application_Id,
                environmentId: r.Latest_Execution_Environment_Id
            );

            var blockType = GetBlockTypeFromConflatedExecutionStatus(r);
            var timeDisplay = WUtil.FormatUtcDateTime(r.Latest_Execution_Start_Date, DateTimeFormat.ShortMonthAndDayOfWeekWithYear);

            if (canViewExecutions)
            {
                return new InfoBlock(new A(ExecutionDetailsPage.BuildUrl(r.Latest_Execution_Id.Value), timeDisplay))
                {
                    BlockType = blockType,
                    Solid = false
                };
            }
            else
            {
                return new InfoBlock(timeDisplay)
                {
                    BlockType = blockType,
                    Solid = false
                };
            }
        }
        /// <summary>
        /// Run state is checked before outcome: a missing or "P" run state means processing and "X"
        /// means canceled, whatever the status. Otherwise status "S", "W" and "E" map to success,
        /// warning and error, and anything else to information. For example, a null run state with
        /// status "E" still shows processing.
        /// </summary>
        private static InfoBlockType GetBlockTypeFromConflatedExecutionStatus(Releases_Extended r)
        {
            if (r.Latest_Execution_RunState_Code == null)
                return InfoBlockType.Processing;

            if (r.Latest_Execution_RunState_Code == "P") // Pending
                return InfoBlockType.Processing;

            if (r.Latest_Execution_RunState_Code == "X") // Canceled
                return InfoBlockType.Canceled;

            if (r.Latest_Execution_Status_Code == "S")
                return InfoBlockType.Success;

            if (r.Latest_Execution_Status_Code == "W")
                return InfoBlockType.Warning;

            if (r.Latest_Execution_Status_Code == "E")
                return InfoBlockType.Error;

            return InfoBlockType.Information;
        }
    }
}
