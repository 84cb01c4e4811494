/*
 * Serves a JSON HTTP API that creates, clones, imports, updates, purges and lists applications for
 * a caller holding a suitable API key. ProcessRequestAsync checks the key, calls
 * HandleUserImpersonation, matches the path and dispatches on its first segment to one operation
 * method. Each operation parses input from a JSON body or from form fields, resolves names to
 * database rows, checks privileges through WebUserContext, calls DB procedures, and for writes
 * re-reads the application and serializes it as ApplicationInfo. Clone and import queue a manual
 * execution and poll it once per second until it completes before answering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using static Privobex.Serialization.Persistence;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Applications
{
    /// <summary>
    /// Requests under /api/applications reach this handler; ApiRegex below then splits the rest of
    /// the path into segments.
    /// </summary>
    [RegexUrl("/api/applications", ".*")]
    internal sealed class ApplicationManagementApiHandler : BuildMasterApiKeySecuredHandler
    {
        /// <summary>
        /// Captures up to two path segments after /api/applications as groups 1 and 2. For example,
        /// "/api/applications/create" gives group 1 "create", while "/api/applications/create/" or
        /// a third segment fails the match because of the $ anchor, giving a 404.
        /// </summary>
        private static readonly LazyRegex ApiRegex = new LazyRegex(@"/api/applications(/(?<1>[^/]+))?(/(?<2>[^/]+))?$", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The checks run in a fixed order: key text present, key resolved and allowed, then
        /// impersonation, then routing, so a bad key is reported as 403 before any URL error.
        /// </summary>
        protected override async Task ProcessRequestAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            // An absent key and a key that is given but unknown or not permitted produce different
            // 403 messages.
            if (string.IsNullOrEmpty(apiKey.KeyText))
                throw new HttpException(403, "An API key is required to use the Application Management API.");
            if (apiKey.Key == null || !apiKey.Key.AllowApplicationManagementApi)
                throw new HttpException(403, "The specified API key does not permit access to the Application Management API.");

            // Must run before dispatch, because every operation below reads WebUserContext for the
            // current user and its privileges.
            HandleUserImpersonation(context, apiKey.Key);

            var match = ApiRegex.Match(context.Request.Url.AbsolutePath);
            if (!match.Success)
                throw new HttpException(404, "Invalid URL endpoint.");
            // Set before dispatch so even error-free purge responses, which write no body, carry
            // the JSON content type.
            context.Response.ContentType = "application/json";

            // Lower-casing makes the action name case-insensitive, so "Create" and "CREATE" route
            // the same; a bare /api/applications leaves group 1 empty and falls to the 400
            // default.
            switch (match.Groups[1].Value.ToLowerInvariant())
            {
                case "create":
                    await CreateApplicationAsync(context, output);
                    break;
                case "clone":
                    await CloneApplicationAsync(context, output);
                    break;
                case "import":
                    await ImportApplicationAsync(context, output);
                    break;
                case "update":
                    await UpdateApplicationAsync(context, output);
                    break;
                case "purge":
                    // Purge takes no output stream and answers with an empty body on success.
                    await PurgeApplicationAsync(context);
                    break;
                case "list":
                    await ListApplicationsAsync(context, output);
                    break;
                default:
                    throw new HttpException(400, "Invalid URL endpoint.");
            }
        }

        /// <summary>
        /// Parsing runs before the privilege check, so malformed input returns 400 before any 403.
        /// The privilege is checked against the requested group, which is null when no groupName
        /// was sent.
        /// </summary>
        private static async Task CreateApplicationAsync(HttpContext context, LoggedResponseStream output)
        {
            EnsureMethod(context, "POST");

            var (info, applicationGroupId, defaultConfig) = ParseApplicationInfo(context.Request);

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.CreateOrManageApplications, applicationGroupId: applicationGroupId);

            // UserInfo may be null, in which case null user names are passed; .Value unwraps the
            // new application id returned by the procedure.
            var appId = (await DB.Applications_CreateApplicationAsync(
                info.Name,
                null,
                info.BuildNumberScheme,
                applicationGroupId,
                WebUserContext.UserInfo?.Name,
                DateTime.UtcNow,
                WebUserContext.UserInfo?.Name,
                DateTime.UtcNow,
                info.Description,
                Persistence.SerializeToPersistedObjectXml(defaultConfig),
                info.Raft,
                null
            )).Value;

            // Re-reads the row so the response shows the stored values, including the new id;
            // First throws if no row comes back.
            var (apps, _) = await DB.Applications_GetApplicationAsync(appId, null);
            context.Response.ContentType = "application/json";
            // leaveOpen keeps the response stream usable after the writer is disposed, and
            // disposing the writer flushes the JSON into it.
            using (var writer = new JsonTextWriter(new StreamWriter(output, PrivobexLib.UTF8Encoding, bufferSize: 16, leaveOpen: true)))
                JsonSerializer.Create().Serialize(writer, new ApplicationInfo(apps.First()));
        }
        /// <summary>
        /// Validates the from and name fields, resolves the source by id or name, rejects a name
        /// already in use, checks privileges against the source's group, then runs the clone as a
        /// manual execution.
        /// </summary>
        private static async Task CloneApplicationAsync(HttpContext context, LoggedResponseStream output)
        {
            EnsureMethod(context, "POST");

            var info = ParseCloneApplication(context.Request);
            if (string.IsNullOrEmpty(info.From))
                throw new HttpException(400, "Missing required \"from\" property.");
            if (string.IsNullOrEmpty(info.Name))
                throw new HttpException(400, "Missing required \"name\" proeprty.");

            // The lookup throws 400 for an unknown source, so an unknown name yields 400 even for
            // a caller who would fail the privilege check.
            var fromApp = await GetApplicationAsync(info.From);

            var (newApps, _) = await DB.Applications_GetApplicationAsync(Application_Name: info.Name);
            if (newApps.Any())
                throw new HttpException(400, "Application " + info.Name + " already exists.");

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.CreateOrManageApplications, fromApp.ApplicationGroup_Id);

            // create clone execution
            var task = new CloneApplicationExecution
            {
                ApplicationId = fromApp.Application_Id,
                NewApplicationName = info.Name,
                CreatedByUser = WebUserContext.UserInfo,
                RaftName = info.Raft
            };

            // The clone settings are stored as persisted XML in the execution record;
            // HighAvailabilityMode decides the AlwaysCreatePendingExecution flag.
            var executionId = (await DB.Executions_CreateManualExecutionAsync(
                ManualExecutionName: "Clone Application",
                ManualExecutionData: Persistence.SerializeToPersistedObjectXml(task),
                AlwaysCreatePendingExecution: BuildMasterConfig.Service.HighAvailabilityMode,
                BatchOperation_Id: null
            )).Value;

            Executions_Extended execution;
            // The request stays open while the execution runs, waiting a second before each read;
            // a clone that takes 12 seconds costs about 12 database reads.
            do
            {
                await Task.Delay(1000);
                execution = await DB.Executions_GetExecutionAsync(executionId);

            } while (execution.ExecutionRunState_Code != "C");

            // Status "E" ends the request with 500 and no body; any other status once run state is
            // "C" goes on to read the new application.
            if (execution.ExecutionStatus_Code == "E")
            {
                context.Response.StatusCode = 500;
                return;
            }

            // The clone is found by its new name; First throws if no application with that name
            // exists.
            var (apps, _) = await DB.Applications_GetApplicationAsync(Application_Name: info.Name);

            context.Response.ContentType = "application/json";
            using (var writer = new JsonTextWriter(new StreamWriter(output, PrivobexLib.UTF8Encoding, bufferSize: 16, leaveOpen: true)))
                JsonSerializer.Create().Serialize(writer, new ApplicationInfo(apps.First()));
        }
        /// <summary>
        /// Unlike clone, the privilege check here is not scoped to any application or group and
        /// runs before the body is read.
        /// </summary>
        private static async Task ImportApplicationAsync(HttpContext context, LoggedResponseStream output)
        {
            EnsureMethod(context, "POST");

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.CreateOrManageApplications);

            var info = ParseImportApplication(context.Request);
            if (string.IsNullOrEmpty(info.PackageSource))
                throw new HttpException(400, "Missing required \"packageSource\" property.");
            if (string.IsNullOrEmpty(info.Name))
                throw new HttpException(400, "Missing required \"name\" proeprty.");
            if (string.IsNullOrEmpty(info.PackageId))
                throw new HttpException(400, "Missing required \"packageId\" proeprty.");
            if (string.IsNullOrEmpty(info.PackageVersion))
                throw new HttpException(400, "Missing required \"packageVersion\" proeprty.");

            // Duplicate names are rejected before the package source is looked up or any execution
            // is queued.
            var (existingApps, _) = await DB.Applications_GetApplicationAsync(Application_Name: info.Name);

            if (existingApps.Any())
                throw new HttpException(400, "Application " + info.Name + " already exists.");

            // The package source is given by name and stored in the execution by its secure
            // resource id.
            var pkgSource = await DB.SecureResources_GetSecureResourceByNameAsync(info.PackageSource);
            if (pkgSource == null)
                throw new HttpException(400, $"Invalid packageSource property. \"{ info.PackageSource }\" was not found.");

            // ImportHistory defaults to false when omitted; only an explicit overwrite of true
            // selects Overwrite, so null and false both give DoNotOverwrite.
            var task = new ImportApplicationExecution
            {
                ApplicationName = info.Name,
                PackageSourceId = pkgSource.SecureResource_Id,
                ImportHistory = info.ImportHistory ?? false,
                OverwriteBehavior = info.Overwrite == true ? OverwriteBehavior.Overwrite : OverwriteBehavior.DoNotOverwrite,
                PackageName = info.PackageId,
                PackageVersion = info.PackageVersion,
                CreatedByUser = WebUserContext.UserInfo,
                RaftName = info.Raft
            };

            var executionId = (await DB.Executions_CreateManualExecutionAsync(
                ManualExecutionName: "Import Application",
                ManualExecutionData: Persistence.SerializeToPersistedObjectXml(task),
                AlwaysCreatePendingExecution: BuildMasterConfig.Service.HighAvailabilityMode,
                BatchOperation_Id: null
            )).Value;

            // Polls once per second exactly as clone does, until run state is "C".
            Executions_Extended execution;
            do
            {
                await Task.Delay(1000);
                execution = await DB.Executions_GetExecutionAsync(executionId);

            } while (execution.ExecutionRunState_Code != "C");

            // A failed import returns 500 with no body.
            if (execution.ExecutionStatus_Code == "E")
            {
                context.Response.StatusCode = 500;
                return;
            }

            var (apps, _) = await DB.Applications_GetApplicationAsync(Application_Name: info.Name);

            context.Response.ContentType = "application/json";
            using (var writer = new JsonTextWriter(new StreamWriter(output, PrivobexLib.UTF8Encoding, bufferSize: 16, leaveOpen: true)))
                JsonSerializer.Create().Serialize(writer, new ApplicationInfo(apps.First()));
        }
        /// <summary>
        /// Loads the current row, checks the privilege against that application, then writes every
        /// field back, taking the request value where given and the stored value otherwise.
        /// </summary>
        private static async Task UpdateApplicationAsync(HttpContext context, LoggedResponseStream output)
        {
            EnsureMethod(context, "POST");

            var info = ParseBasicApplicationInfo(context.Request);

            var (apps, _) = await DB.Applications_GetApplicationAsync(info.Id, info.Name);
            var current = apps.FirstOrDefault();
            if (current == null)
                throw new HttpException(400, $"Application { info.Name ?? info.Id?.ToString() } not found.");

            // The privilege is checked against the existing application, after the lookup has
            // already confirmed that it exists.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.CreateOrManageApplications, applicationId: current.Application_Id);

            // A null result means no groupName was sent, and the current group is kept below.
            int? appGroupId = ParseApplicationGroup(info);
            // The stored configuration is the base, so only settings present in the request change
            // it.
            var config = ParseApplicationConfiguration(info, ApplicationConfiguration.TryCreate(current)) ?? new ApplicationConfiguration();

            // ArtifactStorage_AssetDirectory_Name is always passed as null here; artifact settings
            // travel inside the persisted configuration instead.
            await DB.Applications_EditApplicationAsync(
                Application_Id: current.Application_Id,
                Application_Name: info.Name ?? current.Application_Name,
                Application_Description: info.Description ?? current.Application_Description,
                ApplicationGroup_Id: appGroupId ?? current.ApplicationGroup_Id,
                ArtifactStorage_AssetDirectory_Name: null,
                BuildNumber_Scheme_Name: info.BuildNumberScheme ?? current.BuildNumber_Scheme_Name,
                Application_PersistedConfiguration: Persistence.SerializeToPersistedObjectXml(config),
                Raft_Name: info.Raft ?? current.Raft_Name
            );

            (apps, _) = await DB.Applications_GetApplicationAsync(Application_Id: current.Application_Id);
            context.Response.ContentType = "application/json";
            using (var writer = new JsonTextWriter(new StreamWriter(output, PrivobexLib.UTF8Encoding, bufferSize: 16, leaveOpen: true)))
                JsonSerializer.Create().Serialize(writer, new ApplicationInfo(apps.First()));
        }
        /// <summary>
        /// Resolves the application given as a name or id, checks the privilege, then purges its
        /// data. The System.Web request indexer reads the "application" value from the query
        /// string, form, cookies or server variables.
        /// </summary>
        private static async Task PurgeApplicationAsync(HttpContext context)
        {
            EnsureMethod(context, "POST");

            var nameOrId = context.Request["application"];
            if (string.IsNullOrWhiteSpace(nameOrId))
                throw new HttpException(400, "Missing required \"application\" parameter.");

            var app = await GetApplicationAsync(nameOrId);

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.CreateOrManageApplications, applicationId: app.Application_Id);

            // The purge runs on its own DB.Context with a Timeout of 1000, unlike the other calls,
            // which use the static DB methods.
            using (var db = new DB.Context { Timeout = 1000 })
                await db.Applications_PurgeApplicationDataAsync(app.Application_Id);
        }
        /// <summary>
        /// Streams a JSON array of only the applications the caller may view or edit; a caller with
        /// no such rights gets [].
        /// </summary>
        private static async Task ListApplicationsAsync(HttpContext context, LoggedResponseStream output)
        {
            EnsureMethod(context, "GET", "HEAD", "POST");

            using (var writer = new JsonTextWriter(new StreamWriter(output, PrivobexLib.UTF8Encoding, bufferSize: 16, leaveOpen: true)))
            {
                // The array is opened before the database call, so the brackets frame each item
                // serialized in the loop.
                writer.WriteStartArray();
                var serializer = JsonSerializer.Create();

                var apps = await DB.Applications_GetApplicationsAsync(null, true);
                foreach (var app in apps)
                {
                    // Items are filtered one at a time against the current user, leaving out
                    // applications the caller cannot view or edit.
                    if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Application_ViewEdit, applicationId: app.Application_Id))
                        serializer.Serialize(writer, new ApplicationInfo(app));
                }

                writer.WriteEndArray();
            }
        }


        /// <summary>
        /// The content type must equal "application/json" exactly, so a header such as
        /// "application/json; charset=utf-8" is read as form data instead.
        /// </summary>
        private static CloneApplication ParseCloneApplication(HttpRequest request)
        {
            if (request.ContentType == "application/json")
            {
                using (var reader = new JsonTextReader(new StreamReader(request.InputStream, PrivobexLib.UTF8Encoding)))
                    return JsonSerializer.Create().Deserialize<CloneApplication>(reader);
            }
            else
            {
                return ReadFormData<CloneApplication>(request);
            }
        }
        /// <summary>
        /// Uses the same content-type rule as ParseCloneApplication.
        /// </summary>
        private static ImportApplication ParseImportApplication(HttpRequest request)
        {
            if (request.ContentType == "application/json")
            {
                using (var reader = new JsonTextReader(new StreamReader(request.InputStream, PrivobexLib.UTF8Encoding)))
                    return JsonSerializer.Create().Deserialize<ImportApplication>(reader);
            }
            else
            {
                return ReadFormData<ImportApplication>(request);
            }
        }

        /// <summary>
        /// Shared by create and update: reads ApplicationInfo from JSON or form data, then requires
        /// a name and checks any given build number scheme.
        /// </summary>
        private static ApplicationInfo ParseBasicApplicationInfo(HttpRequest request)
        {
            ApplicationInfo info;
            if (request.ContentType == "application/json")
            {
                using (var reader = new JsonTextReader(new StreamReader(request.InputStream, PrivobexLib.UTF8Encoding)))
                    info = JsonSerializer.Create().Deserialize<ApplicationInfo>(reader);
            }
            else
            {
                info = ReadFormData<ApplicationInfo>(request);
            }

            // Whitespace-only names are rejected too.
            if (string.IsNullOrWhiteSpace(info.Name))
                throw new HttpException(400, "Missing required \"name\" property.");

            if (info.BuildNumberScheme != null)
            {
                // Any exception from Validate is turned into a 400 that lists the allowed scheme
                // values.
                try
                {
                    BuildNumberSchemes.Validate(info.BuildNumberScheme);
                }
                catch
                {
                    throw new HttpException(400, "Invalid value for \"buildNumberScheme\" property. Must be one of: " + string.Join(", ", BuildNumberSchemes.GetValues()));
                }
            }
            return info;
        }
        /// <summary>
        /// Compares the name without regard to case against every application group; a missing
        /// groupName gives null, and an unknown one gives 400.
        /// </summary>
        private static int? ParseApplicationGroup(ApplicationInfo info)
        {
            int? appGroupId = null;
            if (info.GroupName != null)
            {
                var g = DB.ApplicationGroups_GetApplicationGroups().FirstOrDefault(grp => grp.ApplicationGroup_Name.Equals(info.GroupName, StringComparison.OrdinalIgnoreCase));
                if (g == null)
                    throw new HttpException(400, "Invalid value for \"groupName\" property. Application group \"" + info.GroupName + "\" not found.");
                appGroupId = g.ApplicationGroup_Id;
            }

            return appGroupId;
        }
        /// <summary>
        /// Round-trips initialConfig through persisted XML and edits the result rather than
        /// initialConfig itself, applying only the request fields that are non-null.
        /// </summary>
        private static ApplicationConfiguration ParseApplicationConfiguration(ApplicationInfo info, ApplicationConfiguration initialConfig)
        {
            var configuration = Persistence.DeserializeFromPersistedObjectXml<ApplicationConfiguration>(Persistence.SerializeToPersistedObjectXml(initialConfig), true);

            // Each nullable flag changes the setting only when the request supplied it, so an
            // omitted flag keeps the base value. Some request names map to different setting
            // names, such as DisplayConfiguration to DisplayConfigurationFiles.
            if (info.DisplayScripts != null) configuration.DisplayScripts = info.DisplayScripts.GetValueOrDefault();
            if (info.DisplayPipelines != null) configuration.DisplayPipelines = info.DisplayPipelines.GetValueOrDefault();
            if (info.DisplayIssues != null) configuration.DisplayIssues = info.DisplayIssues.GetValueOrDefault();
            if (info.DisplayConfiguration != null) configuration.DisplayConfigurationFiles = info.DisplayConfiguration.GetValueOrDefault();
            if (info.DisplayDatabase != null) configuration.DisplayDatabases = info.DisplayDatabase.GetValueOrDefault();
            if (info.AllowIssues != null) configuration.AllowBuildMasterIssues = info.AllowIssues.GetValueOrDefault();

            if (info.BuildPageDescription != null) configuration.BuildPagesText = info.BuildPageDescription;
            if (info.DefaultReleaseTemplate != null) configuration.DefaultReleaseTemplateName = info.DefaultReleaseTemplate;
            if (info.SetupTemplate != null) configuration.QuickSettingsTemplateName = info.SetupTemplate;

            if (info.ReleaseUsage != null)
            {
                ReleaseUsageSettings value;
                // Parsing ignores case, so "optional" gives Optional; Enum.TryParse also accepts
                // numeric strings such as "1".
                if (!Enum.TryParse(info.ReleaseUsage, true, out value))
                    throw new HttpException(400, "Invalid value for \"releaseUsage\" property. Must be one of: Required, Optional, or Disabled.");
                configuration.ReleaseUsage = value;
            }
            if (info.ArtifactUsage != null)
            {
                ArtifactStorageMode value;
                if (!Enum.TryParse(info.ArtifactUsage, true, out value))
                    throw new HttpException(400, "Invalid value for \"artifactUsage\" property. Must be one of: FileSystem, AssetDirectory, or None.");
                configuration.ArtifactStorageMode = value;
            }
            // An empty string is non-null and is still applied.
            if (info.ArtifactAssetDirectory != null) configuration.ArtifactStorageResourceName = info.ArtifactAssetDirectory;

            return configuration;
        }

        /// <summary>
        /// For create, the configuration starts from a fresh ApplicationConfiguration instead of a
        /// stored one.
        /// </summary>
        private static (ApplicationInfo info, int? appGroupId, ApplicationConfiguration defaultCfg) ParseApplicationInfo(HttpRequest request)
        {
            var app = ParseBasicApplicationInfo(request);
            int? appGroupId = ParseApplicationGroup(app);
            var defaultCfg = ParseApplicationConfiguration(app, new ApplicationConfiguration());
            return (app, appGroupId, defaultCfg);
        }

        /// <summary>
        /// A numeric string is tried first as an id and then as a name, so an application named
        /// "42" is still found when no application has id 42. 400 is thrown if neither lookup finds
        /// one.
        /// </summary>
        private static async Task<Applications_Extended> GetApplicationAsync(string nameOrId)
        {
            Applications_Extended app = null;
            if (int.TryParse(nameOrId, out int appId))
            {
                var (apps, _) = await DB.Applications_GetApplicationAsync(Application_Id: appId);
                app = apps.FirstOrDefault();
            }
            if (app == null)
            {
                var (apps, _) = await DB.Applications_GetApplicationAsync(Application_Name: nameOrId);
                app = apps.FirstOrDefault();
            }

            if (app == null)
                throw new HttpException(400, "Application " + nameOrId + " not found.");

            return app;
        }
        /// <summary>
        /// Fills a new T from request values: each public property with a JsonProperty name is read
        /// under that name, converted with Convert.ChangeType to the property's type (or its
        /// underlying type when nullable), and set. Properties without the attribute or without a
        /// request value keep their defaults. For example, "true" becomes a bool? of true, while
        /// "yes" makes Convert.ChangeType throw.
        /// </summary>
        private static T ReadFormData<T>(HttpRequest request) where T : new()
        {
            var body = new T();
            foreach (var p in typeof(T).GetProperties())
            {
                var pname = p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName;
                if (pname != null)
                {
                    var value = request[pname];
                    if (value != null)
                    {
                        var xvalue = Convert.ChangeType(value, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
                        p.SetValue(body, xvalue);
                    }
                }
            }

            return body;
        }
    }
}
