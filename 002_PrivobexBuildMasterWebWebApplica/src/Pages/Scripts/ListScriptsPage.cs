/*
 * Lists the script and module raft items of one application or of the shared global scope, with
 * rename and delete links and buttons that open CreateScriptPage. CreateChildControlsAsync loads
 * both item kinds, filters them by the optional Type argument through brt and wraps each in
 * UnifiedScriptItem. It then sorts the combined list by name and caps the number of rows.
 * UnifiedScriptItem works out permissions, links and the version display once in its constructor,
 * and the table rows only read those values. Tabs switch between the application and global views
 * by rebuilding this page's URL with the Global flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Agents;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts
{
    [PageTitle("Scripts")]
    [CanonicalUrl("/scripts/all")]
    [AllowGlobalAccess]
    internal sealed class ListScriptsPage : BuildMasterSimplePage, IApplicationHandler, IPrivilegesValidator
    {
        /// <summary>
        /// Count is kept as text so that the word "all" can lift the row limit.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public RaftItemType? Type { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool Global { get; set; }

        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Only the application id and the Global flag go into the URL, so Count and Type are not
        /// carried by links built here.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId = default, bool? global = null)
        {
            return BuildUrlBase<ListScriptsPage>(applicationId,
                Arg("Global", global)
                );
        }

        protected override async Task CreateChildControlsAsync()
        {
            // A global application or the Global tab lists the shared items.
            var appIdInContext = (this.ApplicationId.IsGlobal || this.Global) ? ApplicationId.Global : this.ApplicationId;
            // The value "all" means no limit; any other value is parsed, and a null result falls
            // back to 50. For example, Count "20" shows at most 20 rows.
            var count = this.Count == "all" ? int.MaxValue : AH.ParseInt(this.Count) ?? 50;

            var items = new List<UnifiedScriptItem>();
            // Scripts and modules are fetched in two calls and merged before sorting, so the row
            // limit applies to the combined list rather than to each kind.
            using (var source = new RaftItemSource())
            {
                foreach (var type in new[] { RaftItemType.Script, RaftItemType.Module })
                    items.AddRange((await source.GetItemsAsync(appIdInContext, type)).Where(this.brt).Select(i => new UnifiedScriptItem(i)));
            }

            var results = new StyledTable(new StyledTableHeaderRow("Name", "Type", "Versions", "Last Modified", " "));
            // Sorting ignores case and Take runs after it. With 60 items and the default count,
            // the 50 alphabetically first are shown.
            foreach (var item in items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Take(count))
            {
                // Items without an opener link show their id, relative to the listed scope, as
                // plain text. The rename and delete links are hidden unless the item can be
                // managed, and the delete URL falls back to DeleteScriptPage when the item
                // supplies none.
                results.Rows.Add(
                    new StyledTableRow(
                        item.OpenerLink ?? new Span(item.ItemId.ToAppRelativeId(appIdInContext)),
                        item.TypeName,
                        item.VersionsControl,
                        WUtil.FormatFriendlyUserActionTime(item.LastModifiedBy, item.LastModifiedDate, DateTimeFormat.Relative),
                        new ActionButtonContainer(
                            new ModalHyperLink(RenameScriptPage.BuildUrl(item.ItemId), "rename"),
                            new ModalHyperLink((item.GetDeleteUrl ?? DeleteScriptPage.BuildUrl)(item.ItemId), "delete")
                        ) { Visible = item.CanManage }
                    )
                );
            }
            // The five-column message appears only when the type filter has left no items at all.
            if (!items.Any())
                results.Rows.Add(new StyledTableRow(new StyledTableCell("There are no scripts.") { ColumnSpan = 5 }));

            // The tabs appear only inside a non-global application. Every create button targets
            // appIdInContext, so an item created from the Global tab lands in the global scope.
            this.MainContent.Add(
                new ContentContainer(
                    new BuildMasterBanner(this.ApplicationId, this.Title),
                    new SolidTabs(
                        new Tab("Application", BuildUrl(this.ApplicationId), !this.Global),
                        new Tab("Global (Shared)", BuildUrl(this.ApplicationId, true), this.Global)
                    ) { Visible = this.ApplicationId.IsNotGlobal },
                    results,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(CreateScriptPage.BuildUrl(RaftItemType.Script, appIdInContext, ".ps1"), "Create PowerShell Script"),
                        new OpenModalButtonLink(CreateScriptPage.BuildUrl(RaftItemType.Script, appIdInContext, ".sh"), "Create Shell Script"),
                        new OpenModalButtonLink(CreateScriptPage.BuildUrl(RaftItemType.Module, appIdInContext), "Create Module")
                    )
                )
            );
        }

        /// <summary>
        /// With no Type argument every item passes; otherwise only items whose id carries that type
        /// remain.
        /// </summary>
        private bool brt(RaftItemLoadResults itm)
        {
            return this.Type == null ? true : this.Type == itm.RaftItemId.ItemType;
        }

        /// <summary>
        /// Adapts one load result for the table row, with all permission checks and controls fixed
        /// at construction.
        /// </summary>
        private sealed class UnifiedScriptItem
        {
            public UnifiedScriptItem(RaftItemLoadResults loadResults) : this(loadResults.Item, loadResults) { }
            public UnifiedScriptItem(RaftItem2 s, RaftItemLoadResults loadResults)
            {
                this.ItemId = loadResults.RaftItemId;
                this.script = loadResults;
                // Modules and pipelines are checked against plan rights and link to their version
                // list, labeled with the current version number. Scripts are checked against
                // Scripts_Edit, show a dash for versions and get no opener link or delete URL of
                // their own.
                if(s.ItemType == RaftItemType.Pipeline || s.ItemType == RaftItemType.Module)
                {
                    this.CanManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Plans_Edit, applicationId: loadResults.ApplicationId);
                    var canDelete = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Plans_Delete, applicationId: loadResults.ApplicationId);
                    if(canDelete)
                    {
                        this.OpenerLink = new OtterScriptHyperlink(loadResults);
                    }
                    this.GetDeleteUrl = DeleteScriptPage.BuildUrl;
                    this.VersionsControl = new A(ListRaftItemVersionsPage.BuildUrl(loadResults.RaftItemId), s.ItemVersion.ToString());
                }
                else if(s.ItemType == RaftItemType.Script)
                {
                    this.CanManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Scripts_Edit, applicationId: loadResults.ApplicationId);
                    
                    this.VersionsControl = new Span("-");
                }
            }

            /// <summary>
            /// Name and the type values read through the wrapped result, so Type and ItemType
            /// always return the same value.
            /// </summary>
            private RaftItemLoadResults script { get; }
            public string Name => this.script.Name;
            public RaftItemType Type => this.script.Item.ItemType;
            public RaftItemType ItemType => this.script.Item.ItemType;
            public string TypeName => this.Type.ToString();
            public DateTime LastModifiedDate => this.script.Item.LastWriteTime.UtcDateTime;
            public string LastModifiedBy => this.script.Item.ModifiedByUser;
            public bool CanManage { get; }
            public Func<RaftItemId, string> GetDeleteUrl { get; }
            public ISimpleControl OpenerLink { get; }
            public ISimpleControl VersionsControl { get; }
            public RaftItemId ItemId { get; }
        }

        public void ValidatePrivileges()
        {
        }
    }
}
