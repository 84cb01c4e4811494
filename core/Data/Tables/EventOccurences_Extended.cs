/*
 * Describes one occurrence of an event with its code, description, date, user, optional
 * application, and whether it has been processed.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed partial class EventOccurences_Extended
    {
        public int EventOccurence_Id { get; set; }
        public string Event_Code { get; set; }
        public string Event_Description { get; set; }
        public DateTime Occurence_Date { get; set; }
        public string User_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public bool Processed_Indicator { get; set; }
    }
}
