/*
 * Builds the administration page that lists every configured issue source in a table. Each
 * database row's persisted XML configuration is deserialized into an issue source. A row that
 * fails to deserialize still appears, with the error text in place of a description and no edit
 * link. A single privilege check decides whether the edit links, delete buttons and create button
 * are shown. Deletion arrives as a separate AJAX call that repeats that check on the server before
 * removing the row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Extensibility.IssueSources;
using Privobex.Serialization;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues
{
    [CanonicalUrl("/administration/issue-sources")]
    [PageTitle("Issue Sources")]
    internal sealed class IssueSourcesOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<IssueSourcesOverviewPage>();

        protected override void CreateChildControls()
        {
            // Computed once and reused to gate the edit link, every delete button and the create
            // button.
            bool canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.AdminIssueSources);

            // The projection pairs each database row with its deserialized source and any
            // exception. ToList forces it to run once; without it, each later enumeration (two Any
            // calls and the row Select) would repeat the query and the deserialization.
            var sources = DB.Context.Default.IssueSources_GetIssueSources(null)
                .Select(
                    s =>
                    {
                        IssueSource source = null;
                        Exception ex = null;

                        try
                        {
                            // A failure is caught rather than thrown so that one bad configuration
                            // cannot stop the whole page from rendering. Source then stays null
                            // and Exception holds the error for the description cell.
                            source = Persistence.DeserializeFromPersistedObjectXml<IssueSource>(s.IssueSource_Configuration, true);
                        }
                        catch (Exception e)
                        {
                            ex = e;
                        }

                        return new { Data = s, Source = source, DisplayName = source?.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName, Exception = ex };
                    }
                ).ToList();

            var infoBox = new InfoBox(
                InfoBoxType.Information,
                "No Issue Sources have been configured. Many projects rely on issue tracking tools to manage changes in applications, and integrating these tools into BuildMaster offers several advantages. Find out more about Issue Sources in our ",
                new A("https://docs.example/docs/buildmaster/verification/issue-tracking?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster6", "documentation")
                {
                    Target = "_blank"
                },
                "."
            )
            {
                // This visibility is the inverse of the table's, so exactly one of the info box or
                // the table is shown.
                Visible = !sources.Any()
            };

            // The fourth, blank header is the column that holds the delete button.
            var tblIssueSources = new StyledTable((StyledTableHeaderRow)new StyledTableHeaderRow(
                "Name",
                "Description",
                "Scope",
                string.Empty
            ))
            {
                ID = "tblIssueSources",
                Visible = sources.Any()
            };

            // The name becomes an edit link only when the configuration deserialized and the user
            // may manage sources. The description falls back to an error block showing the
            // exception message, or "Unknown type" when there is no source description and no
            // exception. DefaultIfEmpty adds one placeholder row spanning all four columns when
            // the list is empty.
            tblIssueSources.Rows.AddRange(
                sources.Select(
                    s => new StyledTableRow(
                        s.Source != null && canManage ? (object)new ModalHyperLink(EditIssueSourcePage.BuildUrl(s.Data.IssueSource_Id), s.Data.IssueSource_Name) : s.Data.IssueSource_Name,
                        (object)s.Source?.GetDescription() ?? new InfoBlock(s.Exception?.Message ?? "Unknown type") { Solid = false, BlockType = InfoBlockType.Error },
                        GetScope(s.Data),
                        new InlineButtonContainer(
                            new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteIssueSource, s.Data.IssueSource_Id), "Are you sure you want to delete this issue source?")
                            {
                                UpdateOnClose = tblIssueSources
                            }
                        ) { Visible = canManage }
                    )
                )
                .DefaultIfEmpty(
                    new StyledTableRow(
                        new StyledTableCell("There are no issue sources.") { ColumnSpan = 4 }
                    )
                )
            );

            // Creating a source opens the type-selection modal, and closing it refreshes the same
            // table instance that the delete buttons refresh.
            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(
                    infoBox,
                    tblIssueSources,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(SelectIssueSourceTypePage.BuildUrl(), "Create Issue Source")
                        {
                            UpdateOnClose = tblIssueSources
                        }
                    ) { Visible = canManage }
                )
            );
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteIssueSource(int id)
        {
            // The privilege is checked here because this method is reached through its own
            // request, not through the render that hid the button. A user without the task
            // therefore cannot delete just by calling it.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.AdminIssueSources);
            DB.IssueSources_DeleteIssueSource(id);
        }

        /// <summary>
        /// An application scope takes precedence over a group scope. For example, a row with both
        /// Application_Id and ApplicationGroup_Id set shows only the application name. A row with
        /// neither shows italic "All applications".
        /// </summary>
        private static object GetScope(IssueSources_Extended data)
        {
            if (data.Application_Id != null)
                return data.Application_Name;
            if (data.ApplicationGroup_Id != null)
                return $"All applications in group: {data.ApplicationGroup_Name}";
            return new I("All applications");
        }

        void IPrivilegesValidator.ValidatePrivileges() { }
    }
}
