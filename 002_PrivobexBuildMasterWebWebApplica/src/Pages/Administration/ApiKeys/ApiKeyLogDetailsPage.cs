/*
 * Shows one API key access log entry in a modal dialog. It loads the entry named by the
 * AccessLogId query argument and lists its key, request method and URL, caller IP, status code and
 * UTC date in a table. Below that it prints the request and response bodies, decoded as UTF-8.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    [PageTitle("API Key Log Details")]
    [ModalPage(MinimumWidth = 720, MinimumHeight = 550)]
    [CanonicalUrl("/administration/api-keys/access-logs/details")]
    [SecuredTaskRequired(BuildMasterSecuredTask.GlobalConfig)]
    internal sealed class ApiKeyLogDetailsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Builds the link that the access logs list puts on each row's date to open this dialog
        /// for that entry.
        /// </summary>
        public static string BuildUrl(int accessLogId)
        {
            return HttpArgumentProvider.BuildUrl<ApiKeyLogDetailsPage>(Arg("AccessLogId", accessLogId));
        }

        [QueryStringArgument]
        public int AccessLogId { get; set; }

        protected override void CreateChildControls()
        {
            var log = DB.ApiKeys_GetAccessLog(this.AccessLogId);
            this.MainContent.Add(
                new StyledTable(
                    new StyledTableRow("API key:", log.ApiKey_Text),
                    new StyledTableRow("URL:", $"{log.Request_Method} {log.Request_Url}"),
                    new StyledTableRow("IP address:", log.Request_Ip_Address),
                    new StyledTableRow("Response code:", log.Response_StatusCode),
                    new StyledTableRow("Date:", log.Request_Date.FormatUtcDateTime())
                ),
                new H3("Request body:"),
                new Pre(PrivobexLib.UTF8Encoding.GetString(log.Request_Body ?? new byte[0])),
                new H3("Response body:"),
                new Pre(PrivobexLib.UTF8Encoding.GetString(log.Response_Body ?? new byte[0]))
            );
        }
    }
}
