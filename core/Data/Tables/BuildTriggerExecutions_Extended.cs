/*
 * Extends the shared execution columns with the plan, repository monitor, webhook and release
 * number filter that a triggered build execution records.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class BuildTriggerExecutions_Extended : Executions_Extended
    {
        public string Plan_Name { get; set; }
        public int? RepositoryMonitor_Id { get; set; }
        public string RepositoryMonitor_Name { get; set; }
        public string Webhook_Name { get; set; }
        public string ReleaseNumberFilter_Text { get; set; }
    }
}
