/*
 * Lists the items of one raft in a table, with drop-down filters for raft, application, count and
 * item type. An application id, when present, picks that application's raft instead of the raft
 * id; the raft is synchronized first if it supports that, then items are filtered by type and cut
 * to a count. Each row links to the raw edit page and to the item's version list, and shows size
 * in rounded-up kilobytes plus the last writer and time. The filters are tied to the query-string
 * properties by name through a SimpleFilter, which also controls the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts
{
    [PageTitle("View Raw Raft Items")]
    [CanonicalUrl("/rafts/items")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageServer)]
    internal sealed class ListRaftItemsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Without a query argument the default raft is shown.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public RaftId RaftId { get; set; } = RaftId.DefaultRaftId;

        /// <summary>
        /// Null means no limit on how many items are listed.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public RaftItemType? Type { get; set; }

        /// <summary>
        /// Kept as a plain int? on the query string and cast to ApplicationId where used.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }

        /// <summary>
        /// A null raft id falls back to the default raft, so callers can link to the list without
        /// one.
        /// </summary>
        public static string BuildUrl(RaftId? raftId = null, ApplicationId applicationId = default)
        {
            return HttpArgumentProvider.BuildUrl<ListRaftItemsPage>(
                Arg("RaftId", raftId ?? RaftId.DefaultRaftId),
                Arg("ApplicationId", (int?)applicationId)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            // An application id takes priority over the raft id.
            using (var raft = this.ApplicationId.HasValue ? Factory.CreateApplicationRaft((BuildMaster.ApplicationId)this.ApplicationId.Value) : Factory.CreateRaft(this.RaftId))
            {
                if (raft is ISyncRaft syncRaft)
                    await syncRaft.SynchronizeAsync(null);

                IEnumerable<RaftItem2> items;
                if (this.Type.HasValue)
                    items = raft.GetRaftItems(this.Type.Value);
                else
                    items = raft.GetRaftItems();

                // The limit is applied after the type filter, so Count=50 with a type gives the
                // first 50 items of that type.
                if (this.Count.HasValue)
                    items = items.Take(this.Count.Value);

                var tbl = new StyledTable(new StyledTableHeaderRow("Name", "Type", "Version", "Size", "Last Modified"));
                foreach (var item in items)
                {
                    tbl.Rows.Add(
                        new StyledTableRow(
                            new A(EditRaftItemPage.BuildUrl(RaftItemId.FromRaftItem(item, this.RaftId, (BuildMaster.ApplicationId)this.ApplicationId.GetValueOrDefault())), item.ItemName),
                            item.ItemType,
                            new A(ListRaftItemVersionsPage.BuildUrl(RaftItemId.FromRaftItem(item, this.RaftId, (BuildMaster.ApplicationId)this.ApplicationId.GetValueOrDefault()), true), item.ItemVersion),
                            Math.Ceiling((item.ItemSize ?? 0) / 1024.0) + "k",
                            item.ModifiedByUser.FormatFriendlyUserActionTime(item.LastWriteTime.UtcDateTime)
                        )
                    );
                }

                // Only the header row is left, meaning no item matched, so one full-width row says
                // so.
                if (tbl.Rows.Count == 1)
                {
                    tbl.Rows.Add(new StyledTableRow(new StyledTableCell("No items with the selected filters.") { ColumnSpan = 5 }));
                }

                // "all" carries an empty value, unlike the numeric counts.
                var ddlCounts = new Select(
                    from n in new[] { 50, 100, 250, 500, 1000 }
                    select new Option(n.ToString()),
                    new Option("all", "")
                );

                var ddlItemTypes = new Select(
                    new Option("any", ""),
                    from s in Enum.GetNames(typeof(RaftItemType))
                    select new Option(s)
                );

                // Lists only applications where the user may promote packages, sorted and grouped
                // by application group.
                var ddlApps = new Select(
                    new Option("(global)", ""),
                    from a in ApplicationCache.GetApplications()
                    where User.CanPerformTask(BuildMasterSecuredTask.PromotePackage, applicationId: a.Application_Id)
                    orderby a.ApplicationGroup_Name, a.Application_Name
                    select new Option(a.Application_Name, a.Application_Id.ToString()) { OptGroup = a.ApplicationGroup_Name }
                );

                var ddlRafts = new Select(
                    from r in Data.DB.Rafts_GetRafts()
                    select new Option(r.Raft_Name, r.Raft_Id.ToString())
                );

                var filter = new SimpleFilter(tbl);
                // The keys come from nameof so they stay equal to the query-string property names
                // the filter drives.
                filter.Add(nameof(this.RaftId), ddlRafts);
                filter.Add(nameof(this.ApplicationId), ddlApps);
                filter.Add(nameof(this.Count), ddlCounts);
                filter.Add(nameof(this.Type), ddlItemTypes);

                // The filter goes in the head content while its drop-downs appear in the banner
                // sections below.
                this.HeadContent.Add(filter);
                this.MainContent.Add(
                    new BreadcrumbBanner(
                        new BannerSection("Raft:", ddlRafts),
                        new BannerSection("Application:", ddlApps),
                        new BannerSection("Count:", ddlCounts),
                        new BannerSection("Item type:", ddlItemTypes)
                    )
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() },
                        { "Rafts", ListRaftsPage.BuildUrl() },
                        "Items"
                    },
                    new ContentContainer(tbl)
                );
            }
        }
    }
}
