/*
 * Base class for API-key handlers that plugs BuildMaster's data layer into the shared
 * ApiKeySecuredHandler. Initialize must run before requests arrive, so the base type knows the
 * output and table types and how to load stored-procedure metadata, list and fetch keys, and log
 * each request. Every request passes through the sealed ProcessRequestInternalAsync, which runs
 * the derived handler and turns privilege denials into HTTP 403. HandleUserImpersonation sets the
 * acting user from the key.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api
{
    internal abstract class BuildMasterApiKeySecuredHandler : ApiKeySecuredHandler
    {
        protected abstract Task ProcessRequestAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey);

        /// <summary>
        /// Sealed so every derived handler gets the same denial-to-403 mapping; other exceptions
        /// pass through unchanged.
        /// </summary>
        protected sealed override async Task ProcessRequestInternalAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            try
            {
                await this.ProcessRequestAsync(context, output, apiKey);
            }
            catch (Privobex.Security.SecuredTaskDeniedException ex)
            {
                throw new HttpException(403, $"User {ex.UserName} does not have the {ex.SecuredTaskName} privilege for this scope.", ex);
            }
        }

        public static void Initialize()
        {
            ApiKeySecuredHandler.Initialize(
                outputTableType: typeof(DB.Outputs),
                dbTableType: typeof(Data.Tables.ApiKeys),
                storedProcLoader: () => new DbContext().GetStoredProcInfo(),
                keyLister: DB.ApiKeys_GetApiKeys,
                keyFetcher: DB.ApiKeys_GetApiKeyByName,
                logRequest: LogRequestAsync
            );
        }

        /// <summary>
        /// A key that names a user the current directory cannot find is rejected with 403 before
        /// any user is set. A key with no impersonation runs as the directory's API key user.
        /// </summary>
        public static void HandleUserImpersonation(HttpContext context, ApiKey apiKey)
        {
            if (!string.IsNullOrEmpty(apiKey.ImpersonateUser))
            {
                var user = WebUserContext.CurrentUserDirectory.TryGetUser(apiKey.ImpersonateUser);
                if (user == null)
                    throw new HttpException(403, "The specified API key impersonates a user that was not found.");

                // Replaces the request principal with one that has no roles, as well as setting
                // the web user context.
                context.User = new GenericPrincipal(new GenericIdentity(user.Name), new string[0]);
                WebUserContext.SetUser(user);
            }
            else
            {
                WebUserContext.SetUser(UserDirectory.ApiKeyUser);
            }
        }

        private static Task LogRequestAsync(LogRequestInput data)
        {
            // Maps each logged field onto the stored procedure's named arguments and stores the
            // request time as UTC.
            return DB.ApiKeys_LogRequestAsync(
                apiKey_Name: data.ApiKey,
                lastRequest_LogDate: data.RequestDate.UtcDateTime,
                request_Url: data.RequestUrl,
                request_Method: data.RequestMethod,
                request_IPAddress: data.RequestIpAddress,
                response_StatusCode: data.ResponseStatusCode,
                request_Body: data.RequestBody,
                response_Body: data.ResponseBody
            );
        }

        private sealed class DbContext : BuildMasterDatabaseContext
        {
            public DbContext()
                : base(false)
            {
            }

            public IEnumerable<StoredProcInfo> GetStoredProcInfo()
            {
                return StrongDataReader.Read<StoredProcInfo>(this.Execute("__BuildMaster_GetStoredProcInfo"));
            }
        }
    }
}
