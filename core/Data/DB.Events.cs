/*
 * Reads event occurrences through static DB methods that forward to Context.Default. It returns
 * either a filtered, newest-first list or one occurrence with its name/value details. Both reads
 * share a projection that adds the event description and the application name.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static partial class Outputs
        {
            /// <summary>
            /// Holds the two lists from one batched query: the occurrence rows selected by id, and
            /// their details sorted by Detail_Name.
            /// </summary>
            public sealed class Events_GetEventOccurrence
            {
                public List<EventOccurences_Extended> EventOccurences_Extended { get; set; }
                public List<EventOccurenceDetails> EventOccurenceDetails { get; set; }
            }
        }

        /// <summary>
        /// Sorted newest first by Occurence_Date, with id descending to order ties; a null
        /// application turns that filter off through the ::int cast.
        /// </summary>
        public static List<EventOccurences_Extended> Events_GetEventOccurrences(int? Application_Id = null, int? Occurence_Count = null) => Context.Default.Events_GetEventOccurrences(Application_Id, Occurence_Count);
        /// <summary>
        /// The occurrence set is read first and the details second, because the batch's result sets
        /// must be read in the order the statements run.
        /// </summary>
        public static Outputs.Events_GetEventOccurrence Events_GetEventOccurrence(int EventOccurence_Id) => Context.Default.Events_GetEventOccurrence(EventOccurence_Id);

        partial class Context
        {
            /// <summary>
            /// Events is inner-joined, so an occurrence whose code has no Events row is not listed.
            /// Applications is left-joined, so occurrences without an application still appear,
            /// with a null Application_Name.
            /// </summary>
            private const string EventOccurenceSelect = "SELECT o.EventOccurence_Id, o.Event_Code, e.Event_Description, o.Occurence_Date, o.User_Name, o.Application_Id, a.Application_Name, o.Processed_Indicator" +
                " FROM EventOccurences o JOIN Events e ON e.Event_Code = o.Event_Code LEFT JOIN Applications a ON a.Application_Id = o.Application_Id";

            /// <summary>
            /// The newest occurrences first, of the application when one is given; a null count returns them all.
            /// </summary>
            public List<EventOccurences_Extended> Events_GetEventOccurrences(int? Application_Id = null, int? Occurence_Count = null) => this.Query<EventOccurences_Extended>(
                EventOccurenceSelect + " WHERE @Application_Id::int IS NULL OR o.Application_Id = @Application_Id ORDER BY o.Occurence_Date DESC, o.EventOccurence_Id DESC LIMIT @Occurence_Count",
                new { Application_Id, Occurence_Count });

            /// <summary>
            /// The occurrence and its details.
            /// </summary>
            public Outputs.Events_GetEventOccurrence Events_GetEventOccurrence(int EventOccurence_Id) => this.QueryMultiple(
                EventOccurenceSelect + " WHERE o.EventOccurence_Id = @EventOccurence_Id;" +
                "SELECT EventOccurence_Id, Detail_Name, Detail_Value FROM EventOccurenceDetails WHERE EventOccurence_Id = @EventOccurence_Id ORDER BY Detail_Name",
                new { EventOccurence_Id },
                g => new Outputs.Events_GetEventOccurrence
                {
                    EventOccurences_Extended = g.Read<EventOccurences_Extended>().ToList(),
                    EventOccurenceDetails = g.Read<EventOccurenceDetails>().ToList()
                });
        }
    }
}
