/*
 * Shows the signed-in user the active builds whose next pipeline stage is still waiting on that
 * user's approval, either by name or through one of the user's groups. CreateChildControls adds a
 * breadcrumb and asks GetOpenApprovals for the pending items. It then turns each OpenApproval into
 * a six-column table row. Each row links to the application, pipeline, release and build, and ends
 * with an approve link to the build page. GetOpenApprovals reads every active build, resolves its
 * pipeline through PipelineCache, finds the stage after the build's latest stage and keeps only
 * builds with approvals still open for this user. ValidatePrivileges does nothing, so this page
 * adds no privilege check of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web.Controls;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Users
{
    [PageTitle("My Approvals")]
    [CanonicalUrl("/users/open-approvals")]
    internal sealed class OpenApprovalsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Builds this page's address from its type through HttpArgumentProvider, so callers never
        /// hard-code the path.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<OpenApprovalsPage>();
        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new BreadcrumbBanner()
                {
                    { "System Overview", BuildMasterOverviewPage.BuildUrl() },
                    "My Approvals"
                });

            var user = WebUserContext.UserInfo;
            var openApprovals = OpenApprovalsPage.GetOpenApprovals(user);

            // The last header cell is blank because that column holds the approve link, which
            // makes six columns in all.
            var table = new StyledTable(new StyledTableHeaderRow("Application", "Pipeline", "Next Stage", "Build", "Description", new StyledTableHeaderCell()));
            foreach (var list in openApprovals)
            {
                // The application link is hidden when the build has no application, and a "-"
                // shows in its place. For that case GetValueOrDefault gives an id of 0 only so the
                // URL can still be built.
                table.Rows.Add(new StyledTableRow(new StyledTableCell(
                    new SecuredLink
                    {
                        Text = list.Build.Application_Name,
                        NavigateUrl = ApplicationOverviewPage.BuildUrl(list.Build.Application_Id.GetValueOrDefault()),
                        HideIfUnauthorized = false,
                        ApplicationId = list.Build.Application_Id,
                        Tasks = new[] { BuildMasterSecuredTask.BuildsView },
                        Visible = list.Build.Application_Id != null

                    },
                    new LiteralHtml("-") { Visible = list.Build.Application_Id == null }
                ), new PipelineHyperlink(list.PipelineData), list.NextStage.Name,
                new SimpleHtml.Div(

                    new SecuredLink
                    {
                        Text = list.Build.Release_Name,
                        NavigateUrl = ReleaseOverviewPage.BuildUrl(list.Build.Application_Id.GetValueOrDefault(), list.Build.Release_Id.GetValueOrDefault()),
                        HideIfUnauthorized = false,
                        ApplicationId = list.Build.Application_Id,
                        Tasks = new[] { BuildMasterSecuredTask.BuildsView },
                        Visible = list.Build.Release_Id != null
                    },
                    new SecuredLink
                    {
                        Text = "#" + list.Build.Build_Number,
                        NavigateUrl = BuildOverviewPage.BuildUrl(list.Build),
                        HideIfUnauthorized = false,
                        ApplicationId = list.Build.Application_Id,
                        Tasks = new[] { BuildMasterSecuredTask.BuildsView }
                    }
                ), list.Description,
                new SimpleHtml.A() { InnerText = "approve", Href = BuildOverviewPage.BuildUrl(list.Build) }));
            }

            this.MainContent.Add(new ContentContainer(table));
            // The header row counts as a row, so a count of 1 means no approvals were added. For
            // example, with zero matches Count is 1 and a message spanning all six columns is
            // added. This also works after the container is added, because it holds the same table
            // object.
            if (table.Rows.Count <= 1)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no approvals required by you at this time.") { ColumnSpan = 6 }));
        }

        /// <summary>
        /// Returns one entry per active build whose next stage has at least one approval this user
        /// can still give.
        /// </summary>
        private static IReadOnlyList<OpenApproval> GetOpenApprovals(IUserDirectoryUser user)
        {
            using (var db = new Data.DB.Context())
            {
                // Loads the builds into a list first, because the query below opens further
                // database work per build through BuildModel on the same context.
                var allBuilds = db.Builds_GetBuilds(null, null, "Active", null).ToList();

                // For example, with stages Build, Test and Prod and a latest stage of Test, the
                // next stage is Prod and its approval status is checked. User approvals count only
                // when nothing has been received yet and the approver name matches the user,
                // ignoring case. Group approvals count while fewer approvals have come in than the
                // group requires, the user has not already approved, and the user belongs to the
                // group. With a group needing 2 and one received from someone else, the item stays
                // open for a member.
                var approvals = from b in allBuilds
                                where b.Pipeline_Name != null
                                let pipelineData = PipelineCache.GetPipeline(b.Application_Id, b.Pipeline_Name)
                                let pipeline = pipelineData.Pipeline
                                where pipeline != null
                                let latestStage = pipeline.Stages.FirstOrDefault(s => s.Name == b.Latest_PipelineStage_Name)
                                let nextStage = pipeline.TryGetNextStage(latestStage)
                                where nextStage != null
                                let buildmodel = new BuildModel(b.Build_Id, db)
                                let status = buildmodel.GetApprovalStatus(nextStage)
                                let userApprovals = status.UserApprovals
                                    .Where(u => u.Received == null && string.Equals(u.Approval.Name, WebUserContext.UserInfo.Name, StringComparison.OrdinalIgnoreCase))
                                    .ToList()
                                let groupApprovals = status.GroupApprovals
                                    .Where(
                                        g => g.Received.Count < g.Approval.Count
                                            && !g.Received.Any(r => string.Equals(r.UserName, WebUserContext.UserInfo.Name, StringComparison.OrdinalIgnoreCase))
                                            && WebUserContext.UserInfo.IsMemberOfGroup(g.Approval.Name)
                                    )
                                    .ToList()
                                where userApprovals.Count + groupApprovals.Count > 0
                                let description = userApprovals.FirstOrDefault()?.Approval.Description ?? groupApprovals.FirstOrDefault()?.Approval.Description
                                select new OpenApproval(b, pipelineData, nextStage, description);

                // ToList runs the deferred query here, while db is still open. Without it,
                // enumeration would happen after the context is disposed.
                return approvals.ToList().AsReadOnly();
            }
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // should see this page by default as we still want to see our open approvals under an insufficient privilege condition
        }

        /// <summary>
        /// Holds the data for one table row and cannot be changed once it is built.
        /// </summary>
        private sealed class OpenApproval
        {
            public OpenApproval(Builds_Extended build, PipelineLoadResults pipelineData, PipelineStage nextStage, string description)
            {
                this.Build = build;
                this.PipelineData = pipelineData;
                this.NextStage = nextStage;
                // A null description becomes empty when neither matching approval has one, so the
                // description cell never receives null.
                this.Description = description ?? string.Empty;
            }

            public PipelineLoadResults PipelineData { get; }
            public Builds_Extended Build { get; }
            public PipelineStage NextStage { get; }
            public string Description { get; }
        }
    }
}
