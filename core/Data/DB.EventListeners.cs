/*
 * Stores event listeners together with four kinds of filter rows (applications, application
 * groups, pipeline stages, event codes), and turns unprocessed event occurrences into listener
 * executions. Reads fetch the listener rows and every filter table in one batch and return them as
 * separate lists in Outputs.EventListeners_GetEventListeners. Saving writes the listener row,
 * including a plan text taken from its deserialized configuration, then deletes and reinserts all
 * of its filter rows. EventListeners_CreateExecutionsAsync reads those filters later, and a
 * listener with no rows of one kind accepts any value of that kind.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static partial class Outputs
        {
            /// <summary>
            /// Result of the batched read. Each list holds the rows of one table, and the rows are
            /// tied back to their listener by EventListener_Id rather than nested under it.
            /// </summary>
            public sealed class EventListeners_GetEventListeners
            {
                public List<Tables.EventListeners> EventListeners { get; set; }
                public List<EventListenerApplications> EventListenerApplications { get; set; }
                public List<EventListenerApplicationGroups> EventListenerApplicationGroups { get; set; }
                public List<EventListenerStages> EventListenerStages { get; set; }
                public List<EventListenerEvents> EventListenerEvents { get; set; }
            }
        }

        public static Outputs.EventListeners_GetEventListeners EventListeners_GetEventListeners(int? EventListener_Id = null) => Context.Default.EventListeners_GetEventListeners(EventListener_Id);
        public static Outputs.EventListeners_GetEventListeners EventListeners_GetEventListener(int? EventListener_Id) => Context.Default.EventListeners_GetEventListener(EventListener_Id);
        public static Task<Outputs.EventListeners_GetEventListeners> EventListeners_GetEventListenerAsync(int? EventListener_Id) => Context.Default.EventListeners_GetEventListenerAsync(EventListener_Id);
        public static int EventListeners_CreateOrUpdateEventListener(string EventListener_Description, string EventListener_Configuration, string Owner_User_Name, bool Active_Indicator, string EventCodes_Csv, string ApplicationIds_Csv, string ApplicationGroupIds_Csv, string PipelineStageNames_Text, string PipelineStageNames_Separator, int? EventListener_Id = null)
            => Context.Default.EventListeners_CreateOrUpdateEventListener(EventListener_Description, EventListener_Configuration, Owner_User_Name, Active_Indicator, EventCodes_Csv, ApplicationIds_Csv, ApplicationGroupIds_Csv, PipelineStageNames_Text, PipelineStageNames_Separator, EventListener_Id);
        public static Task EventListeners_DeleteEventListenerAsync(int EventListener_Id) => Context.Default.EventListeners_DeleteEventListenerAsync(EventListener_Id);

        partial class Context
        {
            /// <summary>
            /// Appended to each of the five SELECTs; the ::int cast gives a null parameter a type,
            /// so null turns the filter off.
            /// </summary>
            private const string ListenerFilter = " WHERE @EventListener_Id::int IS NULL OR EventListener_Id = @EventListener_Id";

            /// <summary>
            /// Every event listener (or the one with this id) with its application, application group, stage
            /// and event filters.
            /// </summary>
            public Outputs.EventListeners_GetEventListeners EventListeners_GetEventListeners(int? EventListener_Id = null) => this.QueryMultiple(
                "SELECT * FROM EventListeners" + ListenerFilter + " ORDER BY EventListener_Id;"
                + "SELECT EventListener_Id, Application_Id FROM EventListenerApplications" + ListenerFilter + ";"
                + "SELECT EventListener_Id, ApplicationGroup_Id FROM EventListenerApplicationGroups" + ListenerFilter + ";"
                + "SELECT EventListener_Id, PipelineStage_Name FROM EventListenerStages" + ListenerFilter + " ORDER BY PipelineStage_Name;"
                + "SELECT EventListener_Id, rtrim(Event_Code) AS Event_Code FROM EventListenerEvents" + ListenerFilter + ";",
                new { EventListener_Id },
                g => new Outputs.EventListeners_GetEventListeners
                {
                    EventListeners = g.Read<Tables.EventListeners>().ToList(),
                    EventListenerApplications = g.Read<EventListenerApplications>().ToList(),
                    EventListenerApplicationGroups = g.Read<EventListenerApplicationGroups>().ToList(),
                    EventListenerStages = g.Read<EventListenerStages>().ToList(),
                    EventListenerEvents = g.Read<EventListenerEvents>().ToList()
                });
            /// <summary>
            /// Unlike EventListeners_GetEventListeners, a null id becomes -1 here, so it filters by
            /// -1 instead of returning every listener.
            /// </summary>
            public Outputs.EventListeners_GetEventListeners EventListeners_GetEventListener(int? EventListener_Id) => this.EventListeners_GetEventListeners(EventListener_Id ?? -1);
            /// <summary>
            /// Runs the synchronous query on a thread-pool thread via Task.Run; the database call
            /// itself is not asynchronous.
            /// </summary>
            public Task<Outputs.EventListeners_GetEventListeners> EventListeners_GetEventListenerAsync(int? EventListener_Id) => Task.Run(() => this.EventListeners_GetEventListener(EventListener_Id));

            /// <summary>
            /// Saves the listener (a new one when no id is given) and replaces its filters: the event codes and
            /// application and group ids are comma-separated, the stage names separated by <paramref name="PipelineStageNames_Separator"/>.
            /// Returns its id.
            /// </summary>
            public int EventListeners_CreateOrUpdateEventListener(string EventListener_Description, string EventListener_Configuration, string Owner_User_Name, bool Active_Indicator, string EventCodes_Csv, string ApplicationIds_Csv, string ApplicationGroupIds_Csv, string PipelineStageNames_Text, string PipelineStageNames_Separator, int? EventListener_Id = null)
            {
                // Null text becomes empty; the pieces are trimmed, blanks are dropped and
                // duplicates are removed with case-sensitive ordinal comparison. Example: " b,
                // a,,b ," split on "," gives ["b", "a"].
                string[] split(string text, string separator) => (text ?? string.Empty).Split(new[] { separator }, System.StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToArray();
                // Calls int.Parse on each trimmed piece; text that is not an integer throws
                // FormatException. These arrays are built only for the final Execute, so such a
                // throw happens after the listener row has been inserted or updated.
                int[] ids(string csv) => split(csv, ",").Select(int.Parse).ToArray();

                {
                    // the plan the runner starts is the listener's (its owner is the stored one when it is updated)
                    var listener = Persistence.DeserializeFromPersistedObjectXml<EventListenerBase>(EventListener_Configuration);
                    // When deserialization gives null, Plan_Text stays null, and
                    // EventListeners_CreateExecutionsAsync skips such a listener. On update the
                    // owner is read from the stored row, because the UPDATE below never changes
                    // Owner_User_Name.
                    if (listener != null)
                        listener.OwnerUsername = EventListener_Id == null ? Owner_User_Name : this.Scalar<string>("SELECT Owner_User_Name FROM EventListeners WHERE EventListener_Id = @EventListener_Id", new { EventListener_Id });
                    var Plan_Text = listener?.GetPlanText();

                    // A null id inserts with the given owner. Otherwise the row with that id is
                    // updated and the given Owner_User_Name is ignored. Either way, the returned
                    // id is used for the filter rows.
                    int id = this.Scalar<int>(
                        EventListener_Id == null
                            ? "INSERT INTO EventListeners (EventListener_Description, EventListener_Configuration, Owner_User_Name, Active_Indicator, Plan_Text) VALUES (@EventListener_Description, @EventListener_Configuration, @Owner_User_Name, @Active_Indicator, @Plan_Text) RETURNING EventListener_Id"
                            : "UPDATE EventListeners SET EventListener_Description = @EventListener_Description, EventListener_Configuration = @EventListener_Configuration, Active_Indicator = @Active_Indicator, Plan_Text = @Plan_Text"
                              + " WHERE EventListener_Id = @EventListener_Id RETURNING EventListener_Id",
                        new { EventListener_Description, EventListener_Configuration, Owner_User_Name, Active_Indicator, Plan_Text, EventListener_Id });

                    // Deletes and then reinserts all four filter sets in one batch, so the stored
                    // filters match the arguments. Unnest over an empty array inserts nothing,
                    // which leaves that filter empty and therefore unrestricted. Stage names are
                    // split on PipelineStageNames_Separator, or on a comma when it is null.
                    this.Execute(
                        "DELETE FROM EventListenerEvents WHERE EventListener_Id = @id; DELETE FROM EventListenerApplications WHERE EventListener_Id = @id;"
                        + " DELETE FROM EventListenerApplicationGroups WHERE EventListener_Id = @id; DELETE FROM EventListenerStages WHERE EventListener_Id = @id;"
                        + " INSERT INTO EventListenerEvents (EventListener_Id, Event_Code) SELECT @id, unnest(@events::text[]);"
                        + " INSERT INTO EventListenerApplications (EventListener_Id, Application_Id) SELECT @id, unnest(@applications::int[]);"
                        + " INSERT INTO EventListenerApplicationGroups (EventListener_Id, ApplicationGroup_Id) SELECT @id, unnest(@groups::int[]);"
                        + " INSERT INTO EventListenerStages (EventListener_Id, PipelineStage_Name) SELECT @id, unnest(@stages::text[]);",
                        new { id, events = split(EventCodes_Csv, ","), applications = ids(ApplicationIds_Csv), groups = ids(ApplicationGroupIds_Csv), stages = split(PipelineStageNames_Text, PipelineStageNames_Separator ?? ",") });
                    return id;
                }
            }

            public Task EventListeners_DeleteEventListenerAsync(int EventListener_Id) => this.ExecuteAsync("DELETE FROM EventListeners WHERE EventListener_Id = @EventListener_Id", new { EventListener_Id });

            /// <summary>
            /// Marks every event occurrence not processed yet as processed, and creates a pending event
            /// listener execution (mode E) for each active listener with a plan that waits for its
            /// event (and, when the listener names applications, application groups or pipeline stages, the
            /// occurrence's application or its group, and the stage the occurrence names).
            /// Returns the new executions' ids; call it inside a transaction.
            /// </summary>
            public async Task<List<int>> EventListeners_CreateExecutionsAsync()
            {
                // The UPDATE … RETURNING CTE marks occurrences processed and yields them in one
                // statement, so each is considered once, even when no listener matches. Each
                // filter means "empty, or contains the value": an occurrence for application 7
                // passes a listener with applications {3, 7}, fails one with {3}, and passes one
                // with none. Stage names are compared case-insensitively with the occurrence's
                // PipelineStage_Name detail, so an occurrence without that detail fails any stage
                // filter. The plan is returned as UTF-8 bytes.
                var matches = await this.QueryAsync<dynamic>(
                    "WITH o AS (UPDATE EventOccurences SET Processed_Indicator = TRUE WHERE Processed_Indicator = FALSE RETURNING EventOccurence_Id, Event_Code, Application_Id)"
                    + " SELECT l.EventListener_Id AS listener, o.EventOccurence_Id AS occurence, convert_to(l.Plan_Text, 'UTF8') AS plan"
                    + " FROM o JOIN EventListenerEvents v ON v.Event_Code = o.Event_Code JOIN EventListeners l ON l.EventListener_Id = v.EventListener_Id"
                    + " WHERE l.Active_Indicator AND l.Plan_Text IS NOT NULL"
                    + " AND (NOT EXISTS (SELECT 1 FROM EventListenerApplications a WHERE a.EventListener_Id = l.EventListener_Id)"
                    + "  OR EXISTS (SELECT 1 FROM EventListenerApplications a WHERE a.EventListener_Id = l.EventListener_Id AND a.Application_Id = o.Application_Id))"
                    + " AND (NOT EXISTS (SELECT 1 FROM EventListenerApplicationGroups g WHERE g.EventListener_Id = l.EventListener_Id)"
                    + "  OR EXISTS (SELECT 1 FROM EventListenerApplicationGroups g JOIN Applications ga ON ga.ApplicationGroup_Id = g.ApplicationGroup_Id WHERE g.EventListener_Id = l.EventListener_Id AND ga.Application_Id = o.Application_Id))"
                    + " AND (NOT EXISTS (SELECT 1 FROM EventListenerStages s WHERE s.EventListener_Id = l.EventListener_Id)"
                    + "  OR EXISTS (SELECT 1 FROM EventListenerStages s JOIN EventOccurenceDetails d ON d.EventOccurence_Id = o.EventOccurence_Id AND d.Detail_Name = 'PipelineStage_Name'"
                    + "   WHERE s.EventListener_Id = l.EventListener_Id AND lower(s.PipelineStage_Name) = lower(d.Detail_Value)))"
                    + " ORDER BY o.EventOccurence_Id, l.EventListener_Id").ConfigureAwait(false);

                var ids = new List<int>(matches.Count);
                // Executions are created one at a time, in occurrence order and then listener
                // order, one per matching pair, so a listener matched by two occurrences gets two
                // executions.
                foreach (var m in matches)
                    ids.Add(await this.Executions_CreateEventListenerExecutionAsync((int)m.listener, (int)m.occurence, (byte[])m.plan).ConfigureAwait(false));
                return ids;
            }
        }
    }
}
