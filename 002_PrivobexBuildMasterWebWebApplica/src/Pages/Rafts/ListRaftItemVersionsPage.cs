/*
 * Shows the stored versions of one raft item as a table, newest-first order being whatever the
 * raft returns, with each version linking to a popup view of that version. Every row except the
 * first also links to a comparison against the first row's version. The optional Count query
 * argument cuts the list down, and a 25/50/100/all select bound under the key "Count" is shared by
 * the filter in the head and the banner. Rendering opens the repository through the base class's
 * CreateRaftAsync and disposes it when the method ends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;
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
    [CanonicalUrl("/rafts/item/versions")]
    [PageTitle("View Raw Raft Items")]
    internal sealed class ListRaftItemVersionsPage : RaftItemPage, IPrivilegesValidator
    {
        /// <summary>
        /// When true, CreateBannerControl renders the administration breadcrumb trail instead of
        /// application or global navigation.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool AdminView { get; set; }

        /// <summary>
        /// Null shows every version; the "all" option carries an empty value for this argument.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; }

        public static string BuildUrl(RaftItemId raftItemId, bool? adminView = null) => HttpArgumentProvider.BuildUrl<ListRaftItemVersionsPage>(SimplePageBase.Arg("RaftItemId", raftItemId), SimplePageBase.Arg("AdminView", adminView));

        protected override async Task CreateChildControlsAsync()
        {
            // The raft stays open for the whole method and is disposed on exit; versions are
            // materialized into a list before that.
            using var raft = await this.CreateRaftAsync();

            var versions = await raft.GetRaftItemVersionsAsync(this.RaftItemId.ItemType, this.RaftItemId.ItemName);
            // Applied before materializing, so with 40 versions and Count=25 only the first 25
            // become rows; Take yields nothing for zero or negative values.
            if (this.Count != null)
                versions = versions.Take(this.Count.Value);

            // Materialized so list[0] can serve as the comparison target in every row without
            // enumerating the source again.
            var list = versions.ToList();

            var table = new StyledTable(
                new StyledTableHeaderRow("Version", "Size", "Last Modified", " ")
            );

            // The index is kept so row 0 can hide its compare link, since comparing the first
            // version with itself is pointless.
            for (int i = 0; i < list.Count; i++)
            {
                var version = list[i];

                // Size is shown in whole kilobytes rounded up: 1500 bytes gives 1.46, then "2k"; a
                // null size shows "0k".
                table.Rows.Add(
                    new StyledTableRow(
                        new PopupHyperlink(
                            url: ViewRaftItemPage.BuildUrl(
                                raftItemId: this.RaftItemId,
                                version: version.ItemVersion
                            ),
                            text: "#" + version.ItemVersion
                        ),
                        Math.Ceiling((version.ItemSize ?? 0) / 1024d) + "k",
                        WUtil.FormatFriendlyUserActionTime(version.ModifiedByUser, version.LastWriteTime.UtcDateTime),
                        new A(
                            CompareRaftItemVersionsPage.BuildUrl(this.RaftItemId, version.ItemVersion!, list[0].ItemVersion!),
                            "compare with current"
                        ) { Visible = i > 0 }
                    )
                );
            }

            // Options are 25, 50 and 100, plus "all" whose empty value leaves Count unset.
            var countSelect = new Select(
                from n in new[] { 25, 50, 100 }
                select new Option(n.ToString()),
                new Option("all", "")
            );

            this.HeadContent.Add(
                new SimpleFilter(
                    table
                )
                {
                    { "Count", countSelect }
                }
            );

            // The same countSelect instance also appears in the banner's "Count:" section.
            this.MainContent.Add(
                this.CreateBannerControl(
                    this.ItemName + " Versions",
                    this.AdminView,
                    new Privobex.Web.Controls.Layout.BannerSection("Count:", countSelect)
                ),
                new Privobex.Web.Controls.Layout.ContentContainer(
                    table
                )
            );
        }

        /// <summary>
        /// Secure resource items require ConfigureSecureResources; every other item type requires
        /// ViewCodePlans. Both are checked against the item's application.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            WebUserContext.ValidatePrivileges(
                this.RaftItemId.ItemType == RaftItemType.SecureResource ? BuildMasterSecuredTask.ConfigureSecureResources : BuildMasterSecuredTask.ViewCodePlans,
                applicationId: this.ApplicationId
            );
        }
    }
}
