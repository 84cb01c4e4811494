/*
 * Builds the event listener page. Each render loads every stored listener record with its
 * application, group, stage and event link rows, deserializes each listener's configuration, and
 * sorts the rows into a table of listeners the current user owns and a table of all others. A
 * listener whose configuration fails to load appears as an error row in the second table. Each row
 * has an edit link and a confirmed delete action that calls the AJAX handler below. That handler
 * lets owners delete their own listeners and requires the edit-application task for anyone else's.
 * Viewing the page requires only a logged-in, non-anonymous user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Documentation;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.EventListeners
{
    [PageTitle("Event Listeners")]
    [CanonicalUrl("/event/listeners")]
    internal sealed class AllEventListenersPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<AllEventListenersPage>();

        protected override void CreateChildControls()
        {
            using (var context = new DB.Context())
            {
                // One call returns several result sets: listeners plus their application, group,
                // stage and event link rows. The query below matches these by listener id.
                var findEventListeners = context.EventListeners_GetEventListeners(null);
                var allApplications = ApplicationCache.GetApplications(false);
                var allGroups = context.ApplicationGroups_GetApplicationGroups().ToList();

                // Each group join gives a listener only the link rows with its id, or an empty set
                // when it has none. The let clause runs TryGetEventListener once per listener, so
                // Instance, Properties, Name and Error share one deserialization. The query is
                // lazy and is enumerated by the foreach below while the context is still open.
                var listeners =
                    from e in findEventListeners.EventListeners
                    join a in findEventListeners.EventListenerApplications on e.EventListener_Id equals a.EventListener_Id into applications
                    join g in findEventListeners.EventListenerApplicationGroups on e.EventListener_Id equals g.EventListener_Id into groups
                    join n in findEventListeners.EventListenerStages on e.EventListener_Id equals n.EventListener_Id into stages
                    join v in findEventListeners.EventListenerEvents on e.EventListener_Id equals v.EventListener_Id into events
                    let result = TryGetEventListener(e)
                    select new
                    {
                        Id = e.EventListener_Id,
                        Data = e,
                        Instance = result.Item1,
                        Properties = result.Item1?.GetType().GetCustomAttribute<EventListenerPropertiesAttribute>(),
                        Name = result.Item1?.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName,
                        Applications = applications.Join((IEnumerable<Applications_Extended>)allApplications, k => k.Application_Id, a2 => a2.Application_Id, (l, a2) => a2).ToList(),
                        ApplicationGroups = groups.Join(allGroups, g => g.ApplicationGroup_Id, g2 => g2.ApplicationGroup_Id, (g, g2) => g2).ToList(),
                        Stages = stages,
                        Events = events.Select(v => v.Event_Code).ToHashSet(),
                        Error = result.Item2
                    };

                // Both tables sit inside this div because every delete link names it in
                // UpdateOnClose.
                var divAll = new Div { ID = "divTables", IsIdRequired = false };
                // The header row has four cells: the title, Applications, Stages and a 50-pixel
                // action column. A table holding only this header has Rows.Count of 1, which the
                // empty checks below rely on.
                var tblListeners = new StyledTable(
                    new StyledTableHeaderRow(
                        "My Event Listeners",
                        new Span { Style = "font-weight: normal" }.AddText("Applications"),
                        new Span { Style = "font-weight: normal" }.AddText("Stages"),
                        new StyledTableHeaderCell { Width = 50 }.AddText(" ")
                    )
                )
                {
                    ID = "tblListeners"
                };

                var tblAllListeners = new StyledTable(
                    new StyledTableHeaderRow(
                        "All Other Event Listeners",
                        new Span { Style = "font-weight: normal" }.AddText("Applications"),
                        new Span { Style = "font-weight: normal" }.AddText("Stages"),
                        new StyledTableHeaderCell { Width = 50 }.AddText(" ")
                    )
                )
                {
                    ID = "tblAllListeners "
                };

                foreach (var listener in listeners)
                {
                    // A failed listener has a null Instance, so its row is only the error message
                    // spanning four columns. It always goes into the other-listeners table,
                    // whoever owns it, and the loop skips the steps below that use Instance.
                    if (listener.Error != null)
                    {
                        tblAllListeners.Rows.Add(
                            new StyledTableRow(
                                new StyledTableCell(
                                    new InfoBlock(listener.Error) { BlockType = InfoBlockType.Error, Solid = false }
                                ) { ColumnSpan = 4 }
                            )
                        );
                        continue;
                    }

                    string emails = null;
                    if (listener.Instance is EmailEventListenerBase email)
                    {
                        emails = string.Join(", ", email.EmailAddresses ?? new string[] { });
                        if (string.IsNullOrEmpty(emails) && listener.Data.Owner_User_Name == WebUserContext.UserInfo.Name)
                            emails = WebUserContext.UserInfo.EmailAddress;
                    }

                    // The owner is set before GetCustomDescription is called, so the instance
                    // carries its record's owner when it describes itself.
                    listener.Instance.OwnerUsername = listener.Data.Owner_User_Name;

                    // With no custom description, the row falls back to the DisplayName attribute
                    // text, which can itself be null.
                    var richDescription = listener.Instance.GetCustomDescription();
                    var row = new StyledTableRow(
                        new Div(
                            new Div(
                                new LiteralHtml(richDescription != null ? richDescription.ToHtml() : listener.Name )
                            ) { Class = "hilite-container" },
                            new Div("owned by ", listener.Data.Owner_User_Name ?? "") {
                                Style = "font-style:italic;font-size:11px",
                                Visible = !string.IsNullOrEmpty(listener.Data.Owner_User_Name)
                            }
                        )
                    );

                    // Group links take precedence. A listener with any group shows only plain
                    // group names in this column, and its application links are not shown.
                    if (listener.ApplicationGroups.Any())
                    {
                        row.Cells.Add(
                            new StyledTableCell(
                                listener.ApplicationGroups.Select(g => new Div(g.ApplicationGroup_Name))
                            )
                        );
                    }
                    else
                    {
                        // Each application links to its overview page. The italic "all
                        // applications" text is visible only when the application list is empty.
                        row.Cells.Add(
                            new StyledTableCell(
                                listener.Applications.Select(a => new Div(new A(a.Application_Name) { Href = ApplicationOverviewPage.BuildUrl(a.Application_Id) })),
                                new I("all applications") { Visible = !listener.Applications.Any() }
                            )
                        );
                    }

                    // Stage names are each followed by a space. "all stages" shows only when the
                    // listener has no stage links.
                    row.Cells.Add(
                        new StyledTableCell(
                            listener.Stages.Select(e => new Span(e.PipelineStage_Name + " ")),
                            new I("all stages") { Visible = !listener.Stages.Any() }
                        )
                    );

                    // The delete link asks for confirmation and then calls
                    // DeleteEventListenerAsync with this listener's id.
                    row.Cells.Add(
                        new StyledTableCell(
                            new ActionButtonContainer(
                                new SmallEditButton { Href = CreateOrEditEventListenerPage.BuildUrl(listener.Id) },
                                new ActionHyperLink
                                {
                                    ActionHandler = ActionHandlerDirective.CreateAsync(DeleteEventListenerAsync, listener.Id),
                                    ConfirmationMessage = "Are you sure you want to delete this event listener? This cannot be undone.",
                                    Class = "SmallDeleteButton",
                                    UpdateOnClose = divAll
                                }
                            )
                        )
                    );

                    // Ownership is an exact, case-sensitive match here, while the delete handler
                    // compares names ignoring case.
                    if (listener.Data.Owner_User_Name == WebUserContext.UserInfo.Name)
                        tblListeners.Rows.Add(row);
                    else
                        tblAllListeners.Rows.Add(row);
                }

                // A count of 1 means only the header row was added, so a placeholder spanning five
                // columns is shown.
                if (tblListeners.Rows.Count == 1)
                    tblListeners.Rows.Add(new StyledTableRow(new StyledTableCell("You do not own any event listeners.") { ColumnSpan = 5 }));
                // The create button row is always added last, after any listener rows or the
                // placeholder.
                tblListeners.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new ActionButtonContainer(new OpenModalButtonLink { InnerText = "Create Event Listener",  Href = SelectNewEventListenerPage.BuildUrl() }))
                            { ColumnSpan = 5 }
                    )
                );
                // The same header-only check, for listeners owned by other users and for error
                // rows.
                if (tblAllListeners.Rows.Count == 1)
                    tblAllListeners.Rows.Add(new StyledTableRow(new StyledTableCell("There are no event listeners configured.") { ColumnSpan = 5 }));

                // The rows are still built, but the whole table, error rows included, is shown
                // only to users who can perform the edit-application task.
                tblAllListeners.Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ApplicationManage_EditApplication);

                divAll.Controls.Add(tblListeners, tblAllListeners);

                this.MainContent.Add(
                    new BreadcrumbBanner { { "System Overview", BuildMasterOverviewPage.BuildUrl() }, "Event Listeners" },
                    new ContentContainer(divAll)
                );
            }
        }

        /// <summary>
        /// Returns the deserialized listener with a null message, or a null listener with a message
        /// naming the record id. Any exception is caught, so one unreadable configuration turns
        /// into one error row instead of failing the whole page.
        /// </summary>
        private static Tuple<EventListenerBase, string> TryGetEventListener(Data.Tables.EventListeners e)
        {
            try
            {
                return new Tuple<EventListenerBase, string>(Persistence.DeserializeFromPersistedObjectXml<EventListenerBase>(e.EventListener_Configuration, true), null);
            }
            catch (Exception ex)
            {
                return new Tuple<EventListenerBase, string>(null, $"Error loading event listener (ID={e.EventListener_Id}): {ex.Message}");
            }
        }

        /// <summary>
        /// The delete handler is reached through the AJAX action on each row and does its own
        /// privilege check below.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [Privobex.Security.ForceManualTaskValidation]
        private static async Task DeleteEventListenerAsync(int eventListenerId)
        {
            using (var context = new DB.Context())
            {
                // The null-conditional chain turns a missing result set or an unknown id into
                // null. The method then returns without error or deletion.
                var listener = (await context.EventListeners_GetEventListenerAsync(eventListenerId))?.EventListeners?.FirstOrDefault();
                if (listener == null)
                    return;

                // Owners, matched ignoring case, may delete their own listeners. Any other caller
                // goes through ValidatePrivileges for the edit-application task before the delete
                // runs.
                if (!string.Equals(listener.Owner_User_Name, WebUserContext.UserInfo.Name, System.StringComparison.OrdinalIgnoreCase))
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ApplicationManage_EditApplication);

                await context.EventListeners_DeleteEventListenerAsync(eventListenerId);
            }
        }

        /// <summary>
        /// Page-level check: a missing user or the directory's anonymous user gets a
        /// SecurityException. No further privilege is needed to view the page.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            var user = WebUserContext.UserInfo;
            if (user == null || user == UserDirectory.AnonymousUser)
                throw new SecurityException("You must be logged in to view this page.");
        }
    }
}
