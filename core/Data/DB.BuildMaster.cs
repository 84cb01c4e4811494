using System;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// The database server's clock, in UTC.
        /// </summary>
        public static DateTime? BuildMaster_GetCurrentDateTime(object unused) => Context.Default.BuildMaster_GetCurrentDateTime(unused);
        /// <summary>
        /// What the web pages' notification bar warns about, as an XML document (see <see cref="Context.BuildMaster_GetAlerts"/>).
        /// </summary>
        public static string BuildMaster_GetAlerts(object unused) => Context.Default.BuildMaster_GetAlerts(unused);
        public static Task<string> BuildMaster_GetAlertsAsync(object unused) => Context.Default.BuildMaster_GetAlertsAsync(unused);

        partial class Context
        {
            public DateTime? BuildMaster_GetCurrentDateTime(object unused) => this.Scalar<DateTime?>("SELECT now()")?.ToUniversalTime();
            public Task<DateTime?> BuildMaster_GetCurrentDateTimeAsync() => this.ScalarAsync<DateTime?>("SELECT now()");

            /// <summary>
            /// An Alerts element whose attributes say whether the service warning is turned off
            /// (Web.IgnoreServiceWarning), whether errors were logged in the last day, and how many of
            /// the active servers are in error of how many; with one Execution element for each
            /// deployment that is running.
            /// </summary>
            public string BuildMaster_GetAlerts(object unused) => this.Scalar<string>(GetAlertsSql);
            public Task<string> BuildMaster_GetAlertsAsync(object unused) => this.ScalarAsync<string>(GetAlertsSql);

            private const string GetAlertsSql = "SELECT xmlelement(name \"Alerts\", xmlattributes("
                + " COALESCE((SELECT lower(Value_Text) = 'true' FROM Configuration WHERE Key_Name = 'Web.IgnoreServiceWarning'), FALSE) AS \"IgnoreServiceWarning\","
                + " EXISTS (SELECT 1 FROM LogMessages WHERE Message_Level >= 30 AND Logged_Date > now() - interval '1 day') AS \"ErrorsInLog\","
                + " (SELECT count(*) FROM Servers WHERE Active_Indicator AND ServerStatus_Code = 'ERROR') AS \"ServersInErrorStatus\","
                + " (SELECT count(*) FROM Servers WHERE Active_Indicator) AS \"TotalServers\"),"
                + " (SELECT xmlagg(xmlelement(name \"Execution\", xmlattributes(e.Execution_Id AS \"ExecutionId\", e.Application_Id AS \"ApplicationId\", a.Application_Name AS \"ApplicationName\", r.Release_Number AS \"ReleaseName\", d.PipelineStage_Name AS \"PipelineStageName\")) ORDER BY e.Execution_Id)"
                + " FROM Executions e JOIN PipelineStageDeploymentExecutions d ON d.Execution_Id = e.Execution_Id JOIN Applications a ON a.Application_Id = e.Application_Id LEFT JOIN Releases r ON r.Release_Id = e.Release_Id"
                + " WHERE e.ExecutionRunState_Code = 'X'))::text";
        }
    }
}
