/*
 * Lists the open manual actions assigned to the current user, directly or through a group, and
 * lets the user mark each one complete. CreateChildControls loads all in-progress manual actions
 * and keeps the incomplete ones that pass IsManualActionAssignedToUser. It sorts them by start
 * date and renders one table per action into a shared content container. Each table's "Mark
 * Complete" button posts the execution ID and action sequence to the Ajax method
 * CompleteManualAction, which checks the assignment again before recording completion. The
 * container is then re-rendered.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Users
{
#nullable enable
    [PageTitle("My Tasks")]
    [CanonicalUrl("/users/open-tasks")]
    internal sealed class OpenTasksPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<OpenTasksPage>();

        /// <summary>
        /// Treats the assignee name as a user name first and falls back to a group of that name.
        /// The action counts as assigned when that user equals the current user, or when the
        /// current user belongs to that group.
        /// </summary>
        private static bool IsManualActionAssignedToUser(ManualActionsInProgress_Extended action, IUserDirectoryUser user)
        {
            var directory = WebUserContext.CurrentUserDirectory;
            // The cast makes both branches of ?? the same principal type; principal is null when
            // the name resolves to neither a user nor a group.
            var principal = directory.TryGetUser(action.AssignedTo_Principal_Name) ?? (IUserDirectoryPrincipal)directory.TryGetGroup(action.AssignedTo_Principal_Name);
            // When principal is a group or null, the ?. makes the test false, so control reaches
            // the group-membership check.
            if ((principal as IUserDirectoryUser)?.Equals(WebUserContext.UserInfo) ?? false)
                return true;
            return WebUserContext.UserInfo.IsMemberOfGroup((principal as IUserDirectoryGroup)?.Name);
        }

        protected override void CreateChildControls()
        {
            // IsIdRequired gives the container an ID, which is needed because each complete button
            // names it as UpdateOnClose so it can be refreshed.
            var contentContainer = new ContentContainer
            {
                IsIdRequired = true
            };

            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "System Overview", BuildMasterOverviewPage.BuildUrl() },
                    "My Tasks"
                },
                contentContainer
            );

            var currentUser = WebUserContext.UserInfo;
            // Both null filters pass to the query, then assignment is checked in memory per row.
            // Ordering by ActionStarted_Date puts the oldest open task first.
            var manualActions = DB.Context.Default
                .Executions_GetManualActionsInProgress(null, null)
                .Where(a => !a.ActionComplete_Indicator && IsManualActionAssignedToUser(a, currentUser))
                .OrderBy(a => a.ActionStarted_Date)
                .ToList();

            foreach (var action in manualActions)
            {
                // The directive binds this row's execution ID and sequence, for example (42, 3),
                // so the Ajax call targets exactly one manual action.
                var btnComplete = new ActionButtonLink(
                    ActionHandlerDirective.Create<int, int>(CompleteManualAction, action.Execution_Id, action.ManualAction_Sequence),
                    "Mark Complete"
                )
                {
                    UpdateOnClose = contentContainer
                };

                contentContainer.Controls.Add(
                    new StyledTable(
                        new StyledTableHeaderRow(
                            new StyledTableHeaderCell(action.Task_Name)
                            {
                                ColumnSpan = 2
                            }
                        ),
                        new StyledTableRow(
                            new StyledTableCell("Opened On")
                            {
                                Width = 150
                            },
                            new StyledTableCell(
                                WUtil.FormatUtcDateTime(action.ActionStarted_Date, DateTimeFormat.Full)
                            )
                        ),
                        new StyledTableRow(
                            "Application",
                            new SecuredLink
                            {
                                ApplicationId = action.Application_Id,
                                Text = action.Application_Name,
                                NavigateUrl = ApplicationOverviewPage.BuildUrl(action.Application_Id ?? 0),
                                Tasks = new[] { BuildMasterSecuredTask.Applications_View },
                                Visible = action.Application_Id != null
                            }
                        ),
                        new StyledTableRow(
                            "Release",
                            new SecuredLink
                            {
                                ApplicationId = action.Application_Id,
                                Text = action.Release_Name, 
                                NavigateUrl = ReleaseOverviewPage.BuildUrl(action.Application_Id ?? 0, action.Release_Id ?? 0),
                                Tasks = new[] { BuildMasterSecuredTask.Applications_View },
                                Visible = action.Release_Id != null
                            }
                        ),
                        new StyledTableRow(
                            "Build",
                            new SecuredLink
                            {
                                ApplicationId = action.Application_Id,
                                Text = action.Build_Number,
                                NavigateUrl = BuildOverviewPage.BuildUrl(action),
                                Tasks = new[] { BuildMasterSecuredTask.Applications_View }
                            }
                        ),
                        new StyledTableRow(
                            "Execution",
                            new SecuredLink
                            {
                                ApplicationId = action.Application_Id,
                                Text = action.Execution_Id.ToString(),
                                NavigateUrl = ExecutionInProgressPage.BuildUrl(action.Execution_Id, null),
                                Tasks = new[] { BuildMasterSecuredTask.Executions_View }
                            }
                        ),
                        new StyledTableRow(
                            "Task Description",
                            string.IsNullOrWhiteSpace(action.Task_Description) ? (object)new I("not specified") : action.Task_Description
                        ),
                        new StyledTableRow(
                            new StyledTableCell(new ActionButtonContainer(btnComplete))
                            {
                                ColumnSpan = 2
                            }
                        )
                    )
                );
            }

            // An empty list renders a single info box in place of the tables.
            if (manualActions.Count == 0)
            {
                contentContainer.Controls.Add(
                    new InfoBox(InfoBoxType.Info, new P("There are no manual actions requiring your attention at this time."))
                );
            }
        }

        /// <summary>
        /// Runs from the button's Ajax call with client-supplied IDs, so it looks the action up
        /// again instead of trusting the request.
        /// </summary>
        [AjaxMethod]
        private static void CompleteManualAction(int executionId, int actionSequence)
        {
            // Finds the in-progress action matching both the execution ID and the sequence. A pair
            // with no match, or an action not assigned to the caller, returns without writing
            // anything.
            var action = DB.Executions_GetManualActionsInProgress(null, null)
                .Where(a => a.Execution_Id == executionId && a.ManualAction_Sequence == actionSequence)
                .FirstOrDefault();
            if (action == null || !IsManualActionAssignedToUser(action, WebUserContext.UserInfo))
                return;

            // Records completion under the current user's name. The comment and external link
            // fields are left null because this page collects no such input.
            DB.Executions_CreateOrUpdateManualAction(
                Execution_Id: executionId,
                Complete_UserName: WebUserContext.UserInfo.Name,
                Comment_Text: null,
                ExternalLink_Text: null,
                ExternalLink_Url: null,
                ManualAction_Sequence: actionSequence
            );
        }

        /// <summary>
        /// Empty, so this page adds no privilege check of its own; the list shows only actions
        /// assigned to the user, and each link carries its own task requirement.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
