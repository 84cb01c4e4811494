/*
 * Loads every stored version of one raft item, picks the two whose version strings match the
 * SourceVersion and TargetVersion query values, and renders a text diff of their contents. When
 * the item has no versions, or either requested version is missing, CreateChildControlsAsync shows
 * error boxes under the banner instead and stops. Otherwise one version list feeds two Select
 * controls, which are placed in the banner and registered in a SimpleFilter under the same names
 * as the query arguments. ValidatePrivileges picks the edit privilege from the item type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Util.Files;
using Privobex.BuildMaster.Web.Security;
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
    [PageTitle("Edit Raw Raft Item")]
    [CanonicalUrl("/rafts/items/compare")]
    internal sealed class CompareRaftItemVersionsPage : RaftItemPage, IPrivilegesValidator
    {
        /// <summary>
        /// Optional, so it is false unless the query string supplies it; it is passed to every
        /// CreateBannerControl call below.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool AdminView { get; set; }
        [QueryStringArgument]
        public string SourceVersion { get; set; }
        [QueryStringArgument]
        public string TargetVersion { get; set; }

        /// <summary>
        /// AdminView is not included, so links built here open the page with AdminView false.
        /// </summary>
        public static string BuildUrl(RaftItemId raftitemId, string sourceVersion, string targetVersion)
        {
            return HttpArgumentProvider.BuildUrl<CompareRaftItemVersionsPage>(Arg("RaftItemId", raftitemId), Arg("SourceVersion", sourceVersion), Arg("TargetVersion", targetVersion));
        }

        protected override async Task CreateChildControlsAsync()
        {
            // Set first because all three outcomes below show it in the banner.
            this.Title = "Compare " + this.ItemName + " Versions";

            // The using block disposes the raft on the early returns as well as at the end.
            using (var raft = await this.CreateRaftAsync())
            {
                var allVersions = new List<string>();
                RaftItem2 sourceItem = null, targetItem = null;

                // One pass both keeps the version list in the order the raft returns it and finds
                // the two requested items; if a version string repeats, the later match wins, and
                // equal source and target versions select the same item.
                foreach (var v in await raft.GetRaftItemVersionsAsync(this.ItemType, this.ItemName))
                {
                    allVersions.Add(v.ItemVersion);
                    if (v.ItemVersion == this.SourceVersion)
                        sourceItem = v;
                    if (v.ItemVersion == this.TargetVersion)
                        targetItem = v;
                }

                // No versions at all means the item itself is missing, which gets a single message
                // rather than the per-version ones below.
                if (!allVersions.Any())
                {
                    this.MainContent.Add(
                        this.CreateBannerControl(this.Title, this.AdminView),
                        new ContentContainer(InfoBox.Error(this.ItemName + " does not exist."))
                    );
                    return;
                }
                // Both boxes are always added and Visible hides the one that does not apply, e.g.
                // source "3" found and target "9" not found shows only "... v9 does not exist.".
                if (sourceItem == null || targetItem == null)
                {
                    this.MainContent.Add(
                        this.CreateBannerControl(this.Title, this.AdminView),
                        new ContentContainer(
                            new InfoBox(InfoBoxType.Error, this.ItemName + " v" + this.SourceVersion + " does not exist.") { Visible = sourceItem == null },
                            new InfoBox(InfoBoxType.Error, this.ItemName + " v" + this.TargetVersion + " does not exist.") { Visible = targetItem == null }
                        )
                    );
                    return;
                }

                // Two Select instances are built from the same list because each is placed in its
                // own banner section and registered under its own filter key.
                var sourceSelect = new Select(allVersions.Select(s => new Option(s)));
                var targetSelect = new Select(allVersions.Select(s => new Option(s)));

                var diffPre = new Pre { Class = "diffs" };
                // Delete runs get the "delete" class and Insert runs the "insert" class; any other
                // difference type is added with no class, in the order FindDifferences returns
                // them.
                foreach(var difference in Diff.FindDifferences(sourceItem.ReadAllText(), targetItem.ReadAllText()))
                {
                    if (difference.DifferenceType == TextDifferenceType.Delete)
                        diffPre.Controls.Add(new Span(difference.Text)  { Class = "delete" });
                    else if (difference.DifferenceType == TextDifferenceType.Insert)
                        diffPre.Controls.Add(new Span(difference.Text) { Class = "insert" });
                    else
                        diffPre.Controls.Add(new Span(difference.Text));
                }

                // Each version number in the heading is followed by its last write time, converted
                // to UTC before formatting.
                var comparison = new TitledContainer(
                    "Differences between #" + this.SourceVersion + " (" + WUtil.FormatUtcDateTime(sourceItem.LastWriteTime.UtcDateTime) + ") and #" + this.TargetVersion + " (" + WUtil.FormatUtcDateTime(targetItem.LastWriteTime.UtcDateTime) + ")",
                    new Div(diffPre)
                );

                // The filter keys match the SourceVersion and TargetVersion query argument names.
                this.HeadContent.Add(
                    new SimpleFilter(comparison)
                    {
                        { "SourceVersion", sourceSelect },
                        { "TargetVersion", targetSelect}
                    }
                );
                // Supplies the styles for the "diffs", "delete" and "insert" classes set above.
                this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/Resources/StyleSheets/ConfigFileDiffs.css"));
                this.MainContent.Add(
                    this.CreateBannerControl(this.Title, this.AdminView,
                        new BannerSection("Source Version:", sourceSelect),
                        new BannerSection("Target Version:", targetSelect)
                    ),
                    new ContentContainer(comparison)
                );
            }
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // DeploymentPlan items require PlanEdit; every other item type requires WorkflowEdit,
            // checked against this page's ApplicationId.
            var securedTask = this.RaftItemId.ItemType == RaftItemType.DeploymentPlan ? BuildMasterSecuredTask.PlanEdit : BuildMasterSecuredTask.WorkflowEdit;
            WebUserContext.ValidatePrivileges(securedTask, applicationId: this.ApplicationId);
        }
    }
}
