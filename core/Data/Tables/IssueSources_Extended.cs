/*
 * Describes an issue source with its configuration text, an optional application and application
 * group, and the date and error text of its last pull.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class IssueSources_Extended
    {
        public int IssueSource_Id { get; set; }
        public string IssueSource_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public string IssueSource_Configuration { get; set; }
        public DateTime? Last_Pull_Date { get; set; }
        public string Last_Error_Text { get; set; }
    }
}
