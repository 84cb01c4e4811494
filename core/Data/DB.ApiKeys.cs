/*
 * Stores API keys and the log of requests made with them. Static DB methods forward to the default
 * Context, which builds its SQL from two shared column lists: keys are read, inserted, updated and
 * deleted by id or text, and logged requests are read joined to their key's text, newest first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static List<Tables.ApiKeys> ApiKeys_GetApiKeys() => Context.Default.ApiKeys_GetApiKeys();
        public static Tables.ApiKeys ApiKeys_GetApiKey(int? ApiKey_Id) => Context.Default.ApiKeys_GetApiKey(ApiKey_Id);
        public static Tables.ApiKeys ApiKeys_GetApiKeyByName(string ApiKey_Text) => Context.Default.ApiKeys_GetApiKeyByName(ApiKey_Text);
        public static void ApiKeys_CreateOrUpdateApiKey(string ApiKey_Text, string ApiKey_Description, string ApiKey_Configuration, int? ApiKey_Id = null) => Context.Default.ApiKeys_CreateOrUpdateApiKey(ApiKey_Text, ApiKey_Description, ApiKey_Configuration, ApiKey_Id);
        public static void ApiKeys_DeleteApiKey(int? ApiKey_Id) => Context.Default.ApiKeys_DeleteApiKey(ApiKey_Id);
        /// <summary>
        /// The SQL casts the id parameter to INT for its IS NULL test, and PostgreSQL treats LIMIT
        /// NULL as no limit; rows with the same date come newest log id first.
        /// </summary>
        public static List<ApiKeyAccessLogs_Extended> ApiKeys_GetAccessLogs(int? ApiKey_Id = null, int? Row_Count = null) => Context.Default.ApiKeys_GetAccessLogs(ApiKey_Id, Row_Count);
        public static ApiKeyAccessLogs_Extended ApiKeys_GetAccessLog(int ApiKeyAccessLog_Id) => Context.Default.ApiKeys_GetAccessLog(ApiKeyAccessLog_Id);
        /// <summary>
        /// The insert takes the key's id from ApiKeys by text, so an unknown name adds no row, and
        /// if several keys shared the text each would get a row; lastRequest_LogDate is stored as
        /// the request date.
        /// </summary>
        public static Task ApiKeys_LogRequestAsync(string apiKey_Name, DateTime lastRequest_LogDate, string request_Url, string request_Method, string request_IPAddress, int? response_StatusCode, byte[] request_Body, byte[] response_Body)
            => Context.Default.ApiKeys_LogRequestAsync(apiKey_Name, lastRequest_LogDate, request_Url, request_Method, request_IPAddress, response_StatusCode, request_Body, response_Body);

        partial class Context
        {
            /// <summary>
            /// Ends in a space so a WHERE or ORDER BY clause can be appended directly.
            /// </summary>
            private const string ApiKeyColumns = "SELECT ApiKey_Id, ApiKey_Text, ApiKey_Description, ApiKey_Configuration FROM ApiKeys ";

            /// <summary>
            /// Keys come back ordered by their text.
            /// </summary>
            public List<Tables.ApiKeys> ApiKeys_GetApiKeys() => this.Query<Tables.ApiKeys>(ApiKeyColumns + "ORDER BY ApiKey_Text");

            /// <summary>The key, or null when <paramref name="ApiKey_Id"/> is null or matches none.</summary>
            public Tables.ApiKeys ApiKeys_GetApiKey(int? ApiKey_Id) => this.QueryFirst<Tables.ApiKeys>(ApiKeyColumns + "WHERE ApiKey_Id = @ApiKey_Id", new { ApiKey_Id });

            /// <summary>
            /// Looks a key up by its text, the same column request logging matches on.
            /// </summary>
            public Tables.ApiKeys ApiKeys_GetApiKeyByName(string ApiKey_Text) => this.QueryFirst<Tables.ApiKeys>(ApiKeyColumns + "WHERE ApiKey_Text = @ApiKey_Text", new { ApiKey_Text });

            /// <summary>Adds a key when <paramref name="ApiKey_Id"/> is null, else updates that key.</summary>
            public void ApiKeys_CreateOrUpdateApiKey(string ApiKey_Text, string ApiKey_Description, string ApiKey_Configuration, int? ApiKey_Id = null)
            {
                // A null id means a new key; its id is left to the database, since the insert
                // names no id column.
                if (ApiKey_Id == null)
                {
                    this.Execute(
                        "INSERT INTO ApiKeys (ApiKey_Text, ApiKey_Description, ApiKey_Configuration) VALUES (@ApiKey_Text, @ApiKey_Description, @ApiKey_Configuration)",
                        new { ApiKey_Text, ApiKey_Description, ApiKey_Configuration });
                }
                else
                {
                    // An id that matches no key makes the update change no row.
                    this.Execute(
                        "UPDATE ApiKeys SET ApiKey_Text = @ApiKey_Text, ApiKey_Description = @ApiKey_Description, ApiKey_Configuration = @ApiKey_Configuration WHERE ApiKey_Id = @ApiKey_Id",
                        new { ApiKey_Text, ApiKey_Description, ApiKey_Configuration, ApiKey_Id });
                }
            }

            /// <summary>
            /// A null or unknown id deletes nothing, since SQL's = with NULL is never true.
            /// </summary>
            public void ApiKeys_DeleteApiKey(int? ApiKey_Id) => this.Execute("DELETE FROM ApiKeys WHERE ApiKey_Id = @ApiKey_Id", new { ApiKey_Id });

            /// <summary>
            /// The inner join returns only logs whose key still exists and adds that key's text to
            /// each row.
            /// </summary>
            private const string AccessLogColumns =
                "SELECT l.ApiKeyAccessLog_Id, l.ApiKey_Id, k.ApiKey_Text, l.Request_Date, l.Request_Url, l.Request_Method, l.Request_Ip_Address, " +
                "l.Response_StatusCode, l.Request_Body, l.Response_Body FROM ApiKeyAccessLogs l JOIN ApiKeys k ON k.ApiKey_Id = l.ApiKey_Id ";

            /// <summary>The newest logged requests first, of one key or of all; at most <paramref name="Row_Count"/> (all when null).</summary>
            public List<ApiKeyAccessLogs_Extended> ApiKeys_GetAccessLogs(int? ApiKey_Id = null, int? Row_Count = null) => this.Query<ApiKeyAccessLogs_Extended>(
                AccessLogColumns + "WHERE (CAST(@ApiKey_Id AS INT) IS NULL OR l.ApiKey_Id = @ApiKey_Id) ORDER BY l.Request_Date DESC, l.ApiKeyAccessLog_Id DESC LIMIT @Row_Count",
                new { ApiKey_Id, Row_Count });

            /// <summary>
            /// One log row by its id, with its key's text.
            /// </summary>
            public ApiKeyAccessLogs_Extended ApiKeys_GetAccessLog(int ApiKeyAccessLog_Id) => this.QueryFirst<ApiKeyAccessLogs_Extended>(
                AccessLogColumns + "WHERE l.ApiKeyAccessLog_Id = @ApiKeyAccessLog_Id", new { ApiKeyAccessLog_Id });

            /// <summary>Logs a request made with the key named <paramref name="apiKey_Name"/> (nothing when no such key exists).</summary>
            public Task ApiKeys_LogRequestAsync(string apiKey_Name, DateTime lastRequest_LogDate, string request_Url, string request_Method, string request_IPAddress, int? response_StatusCode, byte[] request_Body, byte[] response_Body)
                => this.ExecuteAsync(
                    "INSERT INTO ApiKeyAccessLogs (ApiKey_Id, Request_Date, Request_Url, Request_Method, Request_Ip_Address, Response_StatusCode, Request_Body, Response_Body) " +
                    "SELECT ApiKey_Id, @lastRequest_LogDate, @request_Url, @request_Method, @request_IPAddress, @response_StatusCode, @request_Body, @response_Body FROM ApiKeys WHERE ApiKey_Text = @apiKey_Name",
                    new { apiKey_Name, lastRequest_LogDate, request_Url, request_Method, request_IPAddress, response_StatusCode, request_Body, response_Body });
        }
    }
}
