/*
 * Holds a repository monitor with its configuration, an optional application and group, and an
 * optional server it executes on. It also carries a plan name, whether it is active, and the time
 * and result of its last check.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class RepositoryMonitors_Extended
    {
        public int RepositoryMonitor_Id { get; set; }
        public string RepositoryMonitor_Name { get; set; }
        public string RepositoryMonitor_Configuration { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public int? ExecuteOn_Server_Id { get; set; }
        public string ExecuteOn_Server_Name { get; set; }
        public string Plan_Name { get; set; }
        public bool Active_Indicator { get; set; }
        public DateTime? LastChecked_Date { get; set; }
        public string LastCheck_Result_Text { get; set; }
    }
}
