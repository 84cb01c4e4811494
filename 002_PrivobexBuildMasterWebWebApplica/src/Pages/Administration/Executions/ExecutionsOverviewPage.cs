/*
 * Lists recent executions in a table that can be filtered by count, run state, status and mode,
 * each taken from an optional query-string argument. BuildTable asks the database for at most
 * Count executions matching RunState and Status. It then filters them in memory by Mode and by
 * whether the current user may access each execution's application. CreateChildControls builds the
 * filter drop-downs and the table, and attaches the drop-downs to the table through a
 * SimpleFilter. Helper methods turn status codes, run-state codes and start and end times into
 * display cells.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Executions
{
    [CanonicalUrl("/executions")]
    [PageTitle("Executions Overview")]
    internal sealed class ExecutionsOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Only the Mode argument can be set through this link; the other filters keep their
        /// defaults.
        /// </summary>
        public static string BuildUrl(string mode = null)
        {
            return HttpArgumentProvider.BuildUrl<ExecutionsOverviewPage>(Arg("Mode", mode));
        }

        [QueryStringArgument(IsOptional = true)]
        public string RunState { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int Count { get; set; } = 25;
        [QueryStringArgument(IsOptional = true)]
        public string Mode { get; set; }

        /// <summary>
        /// Count limits the database query, not the final table. Mode filtering and permission
        /// filtering happen afterwards, so the table can show fewer than Count rows even when more
        /// matching executions exist.
        /// </summary>
        private Element BuildTable()
        {
            using (var context = new DB.Context())
            {
                // ToList runs the whole query and builds every row while the DB.Context is still
                // open; without it, the rows would be enumerated after the using block had
                // disposed the context.
                var rows = context.Executions_GetExecutions(this.Count, this.RunState, this.Status)
                    .Where(e => this.Mode == null || this.Mode == e.ExecutionMode_Code)
                    .Where(e => WebUserContext.CanPerformTask(BuildMasterSecuredTask.AccessExecution, null, e.Application_Id))
                    .Select(e => new StyledTableRow(
                        new A(ExecutionDetailsPage.BuildUrl(e.Execution_Id)).AddText(GetExecutionModeName(e)),
                        WUtil.FormatUtcDateTime(e.Start_Date),
                        FormatDuration(e.Start_Date, e.End_Date),
                        e.Application_Name ?? "N/A",
                        GetStatusBlock(e),
                        GetRunStateBlock(e),
                        ""
                    )).ToList();

                var table = new StyledTable(
                    new StyledTableHeaderRow("Type", "Start Date", "Duration", "Application", "Status", "Run State", ""),
                    rows,
                    new StyledTableRow("There are no executions that match the specified criteria.") { Visible = !rows.Any() }
                )
                {
                    ID = "jobs-history"
                };

                return table;
            }
        }

        /// <summary>
        /// Mode "M" makes a separate database call for each such row to get the manual execution's
        /// type name; every other code is named by ExecutionMode.GetName.
        /// </summary>
        private string GetExecutionModeName(Tables.Executions_Extended e)
        {
            if (e.ExecutionMode_Code == "M")
                return DB.Executions_GetManualExecution(e.Execution_Id).ExecutionType_Name;
            return ExecutionMode.GetName(e.ExecutionMode_Code);
        }

        /// <summary>
        /// Maps S, W and E to Normal, Warning and Error, with only Error drawn solid. Any other
        /// code, including null, shows as Unknown.
        /// </summary>
        private static InfoBlock GetStatusBlock(Tables.Executions_Extended e)
        {
            if (e.ExecutionStatus_Code == "S")
                return new InfoBlock("Normal") { BlockType = InfoBlockType.Success, Solid = false };
            if (e.ExecutionStatus_Code == "W")
                return new InfoBlock("Warning") { BlockType = InfoBlockType.Warning, Solid = false };
            if (e.ExecutionStatus_Code == "E")
                return new InfoBlock("Error") { BlockType = InfoBlockType.Error, Solid = true };
            return new InfoBlock("Unknown") { BlockType = InfoBlockType.Pending, Solid = false };
        }

        /// <summary>
        /// Maps C, X and P to Completed, Executing and Pending; any other code falls through to an
        /// Info block reading Unknown.
        /// </summary>
        private static InfoBlock GetRunStateBlock(Tables.Executions_Extended e)
        {
            if (e.ExecutionRunState_Code == "C")
                return new InfoBlock("Completed") { BlockType = InfoBlockType.Success, Solid = false };
            if (e.ExecutionRunState_Code == "X")
                return new InfoBlock("Executing") { BlockType = InfoBlockType.Executing, Solid = false };
            if (e.ExecutionRunState_Code == "P")
                return new InfoBlock("Pending") { BlockType = InfoBlockType.Info, Solid = false };
            return InfoBlock.Info("Unknown");
        }

        protected override void CreateChildControls()
        {
            // The first entry is labelled 25 with an empty value, which matches Count's default.
            // The others offer 100 to 1000.
            var ddlCount = new Select(
                new Option("25", ""), new[] { 100, 250, 500, 1000 }.Select(i => new Option(i.ToString()))
            );
            var ddlRunState = new Select(new Option("any run state", ""), ExecutionRunState.GetValues().Select(v => new Option(ExecutionRunState.GetName(v), v)));
            var ddlStatus = new Select(new Option("any status", ""), ExecutionStatus.GetValues().Select(v => new Option(ExecutionStatus.GetName(v), v)));
            var ddlMode = new Select(new Option("any mode", ""), ExecutionMode.GetValues().Select(v => new Option(ExecutionMode.GetName(v), v)));

            var table = this.BuildTable();

            // The filter keys use the same names as the query-string properties above, and the
            // same Select instances are also placed in the banner below.
            this.HeadContent.Add(
                new SimpleFilter(table)
                {
                    { "Count", ddlCount },
                    { "RunState", ddlRunState },
                    { "Status", ddlStatus },
                    { "Mode", ddlMode }
                }
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb { { "Administration", AdministrationOverviewPage.BuildUrl() } },
                        new H1(this.Title)
                    ),
                    new BannerSection("Count:", ddlCount),
                    new BannerSection("Run state:", ddlRunState),
                    new BannerSection("Status:", ddlStatus),
                    new BannerSection("Mode:", ddlMode)
                ),
                new ContentContainer(table)
            );
        }

        /// <summary>
        /// Shows seconds under a minute, minutes and seconds under an hour, and hours and minutes
        /// beyond that. For example, 7.46 s gives "7.5s" under G2, 125 s gives "2min 5s", and 3725
        /// s gives "1h 2min". A null end, meaning the execution has not finished, gives "-".
        /// </summary>
        private static string FormatDuration(DateTime start, DateTime? end)
        {
            if (end == null)
                return "-";

            var diff = end.Value.Subtract(start);
            double totalSec = diff.TotalSeconds;

            if (totalSec < 60)
                return totalSec.ToString("G2") + "s";

            double totalMin = diff.TotalMinutes;

            if (totalMin < 60)
                return string.Format("{0}min {1}s", (int)totalMin, diff.Seconds);

            return string.Format("{0}h {1}min", (int)diff.TotalHours, diff.Minutes);
        }

        /// <summary>
        /// Empty; access is limited per row by the AccessExecution check in BuildTable instead.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() { }
    }
}
