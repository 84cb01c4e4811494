/*
 * Renders a filterable list of builds, either across all applications or for a single application.
 * CreateChildControls reads the optional query-string filters and fetches the rows with
 * DB.Builds_GetBuilds. It then hands them to the nested BuildHistory control, which draws a table
 * with colored status and deployment blocks. Each dropdown is one Select instance used twice: in a
 * SimpleFilter, keyed by the query-string property names, and in a banner section. Global mode
 * offers an application dropdown limited to applications the user may view; per-application mode
 * offers a release dropdown instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [CanonicalUrl("/builds")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewBuilds)]
    [AllowGlobalAccess]
    internal sealed class ListBuildsPage : BuildMasterSimplePage, IApplicationHandler
    {
        public static string BuildUrl(ApplicationId applicationId = default(ApplicationId)) => BuildUrlBase<ListBuildsPage>(applicationId);

        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        /// <summary>
        /// Kept as text so the literal "all" can be told apart from a number when the row limit is
        /// computed.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }
        /// <summary>
        /// The application passed in through IApplicationHandler, separate from the query-string
        /// ApplicationId above; it decides whether the page runs in global mode.
        /// </summary>
        ApplicationId IApplicationHandler.ApplicationId { get; set; }

        protected override void CreateChildControls()
        {
            // In global mode the query-string ApplicationId stays and acts only as a filter.
            // Otherwise the handler's application overwrites it, so any application in the query
            // string is ignored.
            var globalPage = ((IApplicationHandler)this).ApplicationId.IsGlobal;
            if (!globalPage)
                this.ApplicationId = ((IApplicationHandler)this).ApplicationId;
            this.Title = globalPage ? "All Builds" : this.ApplicationId.Name + " Builds";

            // The row limit works as follows: "all" gives null (no limit); text that AH.ParseInt
            // reads is used as is; any other Count, for which ParseInt yields null, falls back to
            // 25. For example, Count="100" gives 100.
            var builds = new BuildHistory(
                DB.Builds_GetBuilds(
                    this.ApplicationId,
                    releaseNumber: this.ReleaseNumber,
                    buildStatus: this.Status,
                    maxCount: this.Count == "all" ? (int?)null : AH.ParseInt(this.Count) ?? 25
                ),
                globalPage
            );

            // The empty value stands for "no application filter"; the named applications are added
            // below only in global mode.
            var applicationList = new Select(
                new Option("any", "")
            );
            if (globalPage)
            {
                // Only applications where the current user may view builds are offered, so the
                // dropdown never lists one whose builds would be refused.
                applicationList.Controls.AddRange(
                    ApplicationCache.GetApplications(false)
                        .Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewBuilds, null, a.Application_Id, null, null))
                        .Select(a => new Option(a.Application_Name, a.Application_Id.ToString()))
                        .ToArray()
                );

                // An application chosen through the query string must also be viewable.
                if (!this.ApplicationId.IsGlobal)
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ViewBuilds, null, this.ApplicationId, null, null);
            }

            // The numeric options use their own text as the value; "all" is a value AH.ParseInt
            // cannot read, so it is matched by name and lifts the row limit.
            var countList = new Select(
                new int[] { 25, 50, 100, 250, 500 }.Select(n => new Option(n.ToString())),
                new Option("all", "all")
            );
            // One option per known build status, with an empty value at the top meaning no status
            // filter.
            var statusList = new Select(
                new Option("any status", ""),
                BuildStatus.ToArray().Select(s => new Option(s))
            );
            var releaseList = new Select(
                new Option("any release", "")
            );

            // Releases belong to one application, so the release list is filled only on a
            // per-application page and stays at "any release" otherwise.
            if (!globalPage)
            {
                releaseList.Controls.AddRange(
                    DB.Releases_GetReleasesSlim(this.ApplicationId).Select(r => new Option(r.Release_Name, r.Release_Number)).ToArray()
                );
            }

            // The keys match the query-string property names, so each dropdown's value maps onto
            // ReleaseNumber, Status, Count or ApplicationId.
            var filter = new SimpleFilter(builds)
            {
                { "Count", countList },
                { "Status", statusList }
            };

            // Only one of the application and release dropdowns becomes a filter, matching the
            // banner section made visible for the same mode.
            if (globalPage)
                filter.Add("ApplicationId", applicationList);
            else
                filter.Add("ReleaseNumber", releaseList);

            this.HeadContent.Add(filter);

            // The banner gets default(ApplicationId) in global mode, even when an application
            // filter is set. The Create Build button shows only for a specific application and
            // only when the user may manage builds.
            this.MainContent.Add(
                new BuildMasterBanner(
                    globalPage ? default(ApplicationId) : this.ApplicationId, 
                    "Builds",
                    new BannerSection("Application:", applicationList) { Visible = globalPage },
                    new BannerSection("Release:", releaseList) { Visible = !globalPage },
                    new BannerSection("Count:", countList),
                    new BannerSection("Status:", statusList)
                    ),
                new ContentContainer(
                    builds,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(CreateBuildPage.BuildUrl(this.ApplicationId.Id, null), "Create Build") { Visible = !this.ApplicationId.IsGlobal && WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageBuilds, null, this.ApplicationId, null, null) }
                    )
                )
            );
        }

        /// <summary>
        /// Draws the fetched builds as a table, or a short message when the list is empty; the
        /// Application column appears only when global is true.
        /// </summary>
        private sealed class BuildHistory : Div
        {
            public BuildHistory(IList<Builds_Extended> builds, bool global)
            {
                this.IsIdRequired = true;

                if (builds.Count > 0)
                {
                    // The Application header and the per-row application cell share the same
                    // Visible condition, so columns stay aligned; the empty last header sits over
                    // the action buttons.
                    var t = new StyledTable(
                        new StyledTableHeaderRow(
                            new StyledTableHeaderCell("Application") { Visible = global },
                            "Build",
                            "Status",
                            "Latest Stage",
                            "Latest Deployment",
                            string.Empty
                        )
                    );

                    foreach (var build in builds)
                    {
                        var r = new StyledTableRow();
                        r.AddCell(new StyledTableCell(new A(ApplicationOverviewPage.BuildUrl(build.Application_Id.Value), build.Application_Name)) { Visible = global });
                        r.AddCell(new A(BuildOverviewPage.BuildUrl(build), build.Release_Name + " #" + build.Build_Number));
                        r.AddCell(new InfoBlock(build.BuildStatus_Name) { Solid = false, BlockType = this.GetBlockTypeFromBuildStatus(build.BuildStatus_Name) });
                        r.AddCell((object)build.Latest_PipelineStage_Name ?? new I("(none)"));
                        // With a latest execution, the cell links to it, shows its promotion date
                        // and is colored from its run state and status; without one it shows
                        // "(none)".
                        if(build.Latest_Execution_Id.HasValue)
                            r.AddCell(new InfoBlock(new A(ExecutionDetailsPage.BuildUrl(build.Latest_Execution_Id.GetValueOrDefault()), WUtil.FormatUtcDateTime(build.Latest_Promotion_Date, DateTimeFormat.Default))) { Solid = false, BlockType = this.GetBlockTypeFromConflatedExecutionStatus(build) });
                        else
                            r.AddCell(new I("(none)"));
                        // The link is secured by ViewDeployments for the build's own application,
                        // so on a global page each row is checked separately.
                        r.AddCell(new ActionButtonContainer(new A(ExecutionHistoryPage.BuildUrl(build.Application_Id.Value, build.Release_Number, build.Build_Number), "view deployments").ToSecuredLink(BuildMasterSecuredTask.ViewDeployments, build.Application_Id)));
                        t.Rows.Add(r);
                    }

                    this.Controls.Add(t);
                }
                else
                {
                    this.Controls.Add(new P("There are no builds to display."));
                }
            }
            /// <summary>
            /// Run state is checked before status. A null run state, "P" or "X" decides the color
            /// on its own; only after that do status codes S, W and E give Success, Warning or
            /// Error. For example, run state "C" with status "W" gives Warning; any unmatched
            /// status gives Status.
            /// </summary>
            private InfoBlockType GetBlockTypeFromConflatedExecutionStatus(Builds_Extended build)
            {
                if (build.Latest_Execution_RunState_Code == null)
                    return InfoBlockType.Tip;
                if (build.Latest_Execution_RunState_Code == "P")
                    return InfoBlockType.Tip;
                if (build.Latest_Execution_RunState_Code == "X")
                    return InfoBlockType.Cancelled;
                if (build.Latest_Execution_Status_Code == "S")
                    return InfoBlockType.Success;
                if (build.Latest_Execution_Status_Code == "W")
                    return InfoBlockType.Warning;
                if (build.Latest_Execution_Status_Code == "E")
                    return InfoBlockType.Error;
                return InfoBlockType.Status;
            }

            /// <summary>
            /// Active maps to Tip, Deployed to Success and Rejected to Error; any other status
            /// falls back to the neutral Status block.
            /// </summary>
            private InfoBlockType GetBlockTypeFromBuildStatus(string status)
            {
                if (status == BuildStatus.Active)
                    return InfoBlockType.Tip;
                if (status == BuildStatus.Deployed)
                    return InfoBlockType.Success;
                if (status == BuildStatus.Rejected)
                    return InfoBlockType.Error;
                return InfoBlockType.Status;
            }
        }
    }
}
