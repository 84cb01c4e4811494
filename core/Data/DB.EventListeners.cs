using System.Collections.Generic;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        partial class Context
        {
            /// <summary>
            /// Marks every event occurrence not processed yet as processed, and creates a pending event
            /// listener execution (mode E) for each active listener with a plan that waits for its
            /// event (and, when the listener names applications, the occurrence's application).
            /// Returns the new executions' ids; call it inside a transaction.
            /// </summary>
            public async Task<List<int>> EventListeners_CreateExecutionsAsync()
            {
                var matches = await this.QueryAsync<dynamic>(
                    "WITH o AS (UPDATE EventOccurences SET Processed_Indicator = TRUE WHERE Processed_Indicator = FALSE RETURNING EventOccurence_Id, Event_Code, Application_Id)"
                    + " SELECT l.EventListener_Id AS listener, o.EventOccurence_Id AS occurence, convert_to(l.Plan_Text, 'UTF8') AS plan"
                    + " FROM o JOIN EventListenerEvents v ON v.Event_Code = o.Event_Code JOIN EventListeners l ON l.EventListener_Id = v.EventListener_Id"
                    + " WHERE l.Active_Indicator AND l.Plan_Text IS NOT NULL"
                    + " AND (NOT EXISTS (SELECT 1 FROM EventListenerApplications a WHERE a.EventListener_Id = l.EventListener_Id)"
                    + "  OR EXISTS (SELECT 1 FROM EventListenerApplications a WHERE a.EventListener_Id = l.EventListener_Id AND a.Application_Id = o.Application_Id))"
                    + " ORDER BY o.EventOccurence_Id, l.EventListener_Id").ConfigureAwait(false);

                var ids = new List<int>(matches.Count);
                foreach (var m in matches)
                    ids.Add(await this.Executions_CreateEventListenerExecutionAsync((int)m.listener, (int)m.occurence, (byte[])m.plan).ConfigureAwait(false));
                return ids;
            }
        }
    }
}
