/*
 * Describes an application's issue, optionally in a release and from an issue source, with its
 * type, title, text and closed state, and the id, status and link it has in an external tracker.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Issues_Extended
    {
        public int Issue_Id { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public int? IssueSource_Id { get; set; }
        public string Type_Text { get; set; }
        public string Title_Text { get; set; }
        public string Description_Text { get; set; }
        /// <summary>
        /// Closed_Indicator and the nullable ClosedOn_Date are separate, and nothing here keeps
        /// them consistent.
        /// </summary>
        public bool Closed_Indicator { get; set; }
        public DateTime? ClosedOn_Date { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public string CreatedBy_User_Name { get; set; }
        public string IssueTracker_IssueId_Text { get; set; }
        public string IssueTracker_IssueStatus_Text { get; set; }
        public string IssueTracker_IssueUrl_Text { get; set; }
        /// <summary>
        /// A flag beside IssueSource_Id; nothing here ties its value to whether a source is set.
        /// </summary>
        public bool BuildMasterIssue_Indicator { get; set; }
    }
}
