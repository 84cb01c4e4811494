/*
 * Lists text templates, which are raft items of type ScriptAssets, for either an application or
 * the global shared scope. They appear in a table with an edit popup, a link to version history
 * and a delete button on each row. Query arguments choose the application, whether the Global tab
 * is active and how many rows to show. Deletion goes through a static AJAX method. That method
 * parses the item id sent by the client, checks PipelineAssetsModify again for that item's
 * application, and deletes only ScriptAssets items. The create links and delete buttons are hidden
 * when the user lacks modify rights on the page's application.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.ScriptAssets;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.TextTemplates
{
    [CanonicalUrl("/text-templates")]
    [PageTitle("Text Templates")]
    [AllowGlobalAccess]
    [SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.PipelineAssetsRead)]
    internal sealed class TextTemplatesOverviewPage : BuildMasterSimplePage, ISecuredByApplicationShim, IApplicationHandler
    {
        /// <summary>
        /// Kept as a string so it can hold "all" as well as a number.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        [IdQueryStringArgument(IsOptional = true)]
        public Privobex.BuildMaster.ApplicationId ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool Global { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        public static string BuildUrl(Privobex.BuildMaster.ApplicationId applicationId = default(ApplicationId), bool? global = default)
        {
            return BuildMasterSimplePage.BuildUrlBase<TextTemplatesOverviewPage>(applicationId, Arg("Global", global));
        }

        protected override async Task CreateChildControlsAsync()
        {
            var app = this.ApplicationId;
            // Items are read from global scope when the application itself is global or when the
            // Global tab is selected; otherwise they are read from the application.
            var appIdInContext = (app.IsGlobal || this.Global) ? ApplicationId.Global : this.ApplicationId;

            // Modify rights are checked against the page's ApplicationId, not against
            // appIdInContext, even while the Global tab is showing.
            var canManageScripts = UserContext.Current.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.PipelineAssetsModify, applicationId: this.ApplicationId);

            // "all" means int.MaxValue, "250" means 250, and a missing or non-numeric value means
            // 50.
            var count = Count == "all" ? int.MaxValue : AH.ParseInt(Count) ?? 50;

            using (var raftItems = new RaftItemSource())
            {
                // Every item in the scope is fetched, and the list is then cut to the first count
                // entries.
                var rafts = (await raftItems.GetItemsAsync(appIdInContext, RaftItemType.ScriptAssets)).Take(count).ToList();
                var results = new StyledTable(new StyledTableHeaderRow("Name", "Type", "Last Modified", " "));

                foreach (var item in rafts)
                {
                    results.Rows.Add(
                        new StyledTableRow(
                            new PopupHyperlink(EditTextTemplatePage.BuildUrl(item.RaftItemId), item.GetScopedName(appIdInContext)),
                            "Text Template (generic)",
                            new A(ListRaftItemVersionsPage.BuildUrl(item.RaftItemId), WUtil.FormatFriendlyUserActionTime(item.ModifiedByUser, item.LastWriteTime.UtcDateTime, DateTimeFormat.Relative)),
                            new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.Create<string>(DeleteScript, item.RaftItemId.ToString()), "Are you sure you want to delete this text template?") { Visible = canManageScripts, UpdateOnClose = results })
                        )
                    );
                }

                // With no items, a single spanning row with a message replaces the table body.
                if (!rafts.Any())
                {
                    results.Rows.Add(new StyledTableRow(new StyledTableCell("There are no text templates in the system.") { ColumnSpan = 6 }));
                }

                // Row-count choices that the filter below puts under the "Count" key; "all" maps
                // to the unlimited case above.
                var count2 = new Select(new[] { 50, 100, 250, 500, 1000 }.Select(n => new Privobex.Web.Controls.SimpleHtml.Option(n.ToString())), new Privobex.Web.Controls.SimpleHtml.Option("all", "all"));

                this.HeadContent.Add(
                    new SimpleFilter(results)
                    {
                        { "Count", count2 }
                    }
                );

                MainContent.Add(
                    new ContentContainer(
                        new BuildMasterBanner(this.ApplicationId, this.Title, new BannerSection("Count:", count2)),
                        new SolidTabs(
                            new Tab("Application", BuildUrl(this.ApplicationId), !this.Global),
                            new Tab("Global (Shared)", BuildUrl(this.ApplicationId, true), this.Global)
                        )
                        {
                            // When the application is already global, there is only one scope, so
                            // the Application and Global tabs are hidden.
                            Visible = !app.IsGlobal
                        },
                        new TitledContainer(
                            new TitledContainerHeading("Text Templates", actionButtons: new ActionButtonContainer(new ModalHyperLink(CreateTextTemplatePage.BuildUrl(appIdInContext), "create") { Visible = canManageScripts })),
                            results
                        ),
                        new ActionButtonContainer(new OpenModalButtonLink(CreateTextTemplatePage.BuildUrl(appIdInContext), "Create Text Template") { Visible = canManageScripts })
                    )
                );
            }
        }

        /// <summary>
        /// Called from the client with the item id string of a row, so permissions are checked here
        /// against the application in that id rather than trusting the page. Ids of any other raft
        /// item type pass the privilege check but delete nothing.
        /// </summary>
        [AjaxMethod]
        private static void DeleteScript(string itemIdString)
        {
            var err = RaftItemId.Parse(itemIdString);
            UserContext.Current.ValidatePrivileges(Privobex.Security.BuildMasterSecuredTask.PipelineAssetsModify, err.ApplicationId);
            if (err.ItemType == RaftItemType.ScriptAssets)
            {
                RaftItems.DeleteItem(err);
            }
        }
    }
}
