/*
 * Lists API key access log entries in a table, either for one key or for all keys. Each row's date
 * opens ApiKeyLogDetailsPage in a modal. The optional ApiKeyId and Count query arguments choose
 * which entries and how many the database returns. The breadcrumb and the shared ApiKeysTabs place
 * the page under API keys administration.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    [PageTitle("API Key Access Logs")]
    [CanonicalUrl("/administration/api-keys/access-logs")]
    [SecuredTaskRequired(BuildMasterSecuredTask.GlobalConfig)]
    internal sealed class ApiKeyLogsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Passing null leaves out the key filter, so the page lists entries for every key; the
        /// tabs link this way.
        /// </summary>
        public static string BuildUrl(int? apiKeyId = null)
        {
            return HttpArgumentProvider.BuildUrl<ApiKeyLogsPage>(Arg("ApiKeyId", apiKeyId));
        }

        [QueryStringArgument(IsOptional = true)]
        public int? ApiKeyId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        protected override void CreateChildControls()
        {
            var keyId = this.ApiKeyId;
            // "all" passes a null limit to the query. Otherwise Count is parsed, and a null result
            // falls back to 25. For example, Count=10 gives 10, and a missing or unparseable Count
            // gives 25.
            var count = this.Count == "all" ? (int?)null : (AH.ParseInt(this.Count) ?? 25);
            var logs = DB.ApiKeys_GetAccessLogs(keyId, count);

            var table = new StyledTable(
                new StyledTableHeaderRow("Date", "API Key", "Request URL", "Response Code"),
                from log in logs
                select new StyledTableRow(
                    new ModalHyperLink(ApiKeyLogDetailsPage.BuildUrl(log.ApiKeyAccessLog_Id), log.Request_Date.FormatUtcDateTime()),
                    log.ApiKey_Text,
                    log.Request_Url,
                    log.Response_StatusCode
                ),
                new StyledTableRow(new StyledTableCell("There are no API request logs.") { ColumnSpan = 5})
                {
                    // The placeholder row is shown only when the query returned no entries.
                    Visible = logs.Count == 0
                }
            );

            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "Administration", AdministrationOverviewPage.BuildUrl() },
                    { "API Keys", ApiKeysOverviewPage.BuildUrl() },
                    this.Title
                },
                new ContentContainer(
                    new ApiKeysTabs(ApiKeysTabs.SelectedTab.ApiKeyLogs),
                    table
                )
            );
        }
    }
}
