/*
 * Serves the key-secured JSON Variables API, which reads, creates, replaces and deletes variables
 * stored globally, on one named server, role, environment, application or application group, on
 * combinations of server, role and environment, or on a single release or build.
 * ProcessRequestAsync checks the API key, matches the request path against a fixed sequence of
 * regexes and hands the unescaped path segments to one handler per kind of scope. Each handler
 * then branches on the HTTP method itself. With no variable name in the path it works on the whole
 * scope, and POST or PUT replaces the scope's variable set with the JSON object in the body; with
 * a name it works on one variable whose body is the raw value. Payload entries become VariableInfo
 * through GetVariableInfo, and listings are written back by WriteVariables in the same
 * name-to-value JSON shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Privobex.PrivobexLib;
using DB = Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Variables
{
    /// <summary>
    /// Every path under /api/variables/ reaches this handler, which does its own routing with the
    /// regexes below and answers 404 when none of them matches.
    /// </summary>
    [RegexUrl("/api/variables/", ".*")]
    internal sealed class VariablesApiHandler : BuildMasterApiKeySecuredHandler
    {
        /// <summary>
        /// Matches /api/variables/global with an optional /name; with ExplicitCapture only the
        /// named group 1 is captured, and when the name is absent its Value is an empty string,
        /// which the handler treats as the whole global scope. Case is ignored, so
        /// /API/Variables/Global matches too.
        /// </summary>
        private static readonly LazyRegex GlobalRegex = new LazyRegex("/api/variables/global(/(?<1>[^/]+))?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Only all or single may follow scoped/; any other word, as in /api/variables/scoped/x,
        /// falls through to EntityRegex and is then treated as an entity of type scoped.
        /// </summary>
        private static readonly LazyRegex ScopedRegex = new LazyRegex("/api/variables/scoped/(?<1>all|single)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 is the application name, group 2 the release number and group 3 the optional
        /// variable name. Because group 3 is itself optional inside its slash group, a trailing
        /// slash, as in /api/variables/releases/App/1.0/, still matches with an empty name and
        /// selects the whole-release operations.
        /// </summary>
        private static readonly LazyRegex ReleasesRegex = new LazyRegex("/api/variables/releases/(?<1>[^/]+)/(?<2>[^/]+)(/(?<3>[^/]+)?)?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The unnamed (builds|packages) alternation is not captured because of ExplicitCapture, so
        /// both spellings reach the same handler; groups 1 to 4 are application, release number,
        /// build number and optional variable name.
        /// </summary>
        private static readonly LazyRegex BuildsRegex = new LazyRegex("/api/variables/(builds|packages)/(?<1>[^/]+)/(?<2>[^/]+)/(?<3>[^/]+)(/(?<4>[^/]+)?)?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The catch-all: group 1 is the entity type word, group 2 the entity name and group 3 the
        /// optional variable name. It would also accept global, scoped and releases paths, which is
        /// why it is tried last.
        /// </summary>
        private static readonly LazyRegex EntityRegex = new LazyRegex("/api/variables/(?<1>[^/]+)/(?<2>[^/]+)(/(?<3>[^/]+)?)?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Authorizes the key, then tries the regexes in the order Global, Scoped, Releases,
        /// Builds, Entity against the absolute path and dispatches to the first match. The order
        /// matters because EntityRegex accepts any two or three segments: /api/variables/global/X
        /// would otherwise become an entity of type global. A path such as
        /// /api/variables/releases/App, one segment short for ReleasesRegex, falls through to
        /// EntityRegex and ends as 400 Invalid entity type.
        /// </summary>
        protected override async System.Threading.Tasks.Task ProcessRequestAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            // A request without key text is refused with 403 before the key record is looked at.
            if (string.IsNullOrEmpty(apiKey.KeyText))
            {
                throw new HttpException(403, "An API key is required to manage variables.");
            }
            // The key record must exist and carry the variables-management permission; Key is cast
            // to ApiKey to read that flag.
            if ((apiKey.Key == null) || !((ApiKey)apiKey.Key).AllowVariablesManagementApi)
            {
                throw new HttpException(403, "The specified API key does not permit access to the Variables API.");
            }

            // Runs before dispatch so that the WebUserContext privilege checks in every handler
            // see whatever identity it sets up from the key.
            HandleUserImpersonation(context, apiKey.Key);

            var httpMethod = context.Request.HttpMethod;
            // Set before dispatch, so it applies to every route's response.
            context.Response.ContentType = "application/json";

            Match match = GlobalRegex.Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                // Uri.UnescapeDataString decodes percent escapes, so a name sent as My%20Var is
                // looked up as My Var.
                var variableName = Uri.UnescapeDataString(match.Groups[1].Value ?? string.Empty);
                await this.ProcessGlobalAsync(httpMethod, context.Request.InputStream, output, variableName);
                return;
            }

            match = ScopedRegex.Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                var endPoint = Uri.UnescapeDataString(match.Groups[1].Value ?? string.Empty);
                // Compared ignoring case to agree with the IgnoreCase regex, so /scoped/ALL also
                // reaches the all handler.
                if (string.Equals(endPoint, "all", StringComparison.OrdinalIgnoreCase))
                {
                    await this.ProcessScopedAllAsync(httpMethod, context.Request.InputStream, output);
                }
                else if (string.Equals(endPoint, "single", StringComparison.OrdinalIgnoreCase))
                {
                    await this.ProcessScopedSingleAsync(httpMethod, context.Request.InputStream, output);
                }
                else
                {
                    throw new HttpException(404, "Invalid URL endpoint.");
                }

                return;
            }

            match = ReleasesRegex.Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                // Application and release come from groups that must match at least one character,
                // so they are never empty; only the variable name can be.
                var applicationName = Uri.UnescapeDataString(match.Groups[1].Value);
                var releaseNumber = Uri.UnescapeDataString(match.Groups[2].Value);
                var variableName = Uri.UnescapeDataString(match.Groups[3].Value ?? string.Empty);

                await this.ProcessReleasesAsync(httpMethod, context.Request.InputStream, output, applicationName, releaseNumber, variableName);
                return;
            }

            match = BuildsRegex.Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                var applicationName = Uri.UnescapeDataString(match.Groups[1].Value);
                var releaseNumber = Uri.UnescapeDataString(match.Groups[2].Value);
                var buildNumber = Uri.UnescapeDataString(match.Groups[3].Value);
                var variableName = Uri.UnescapeDataString(match.Groups[4].Value ?? string.Empty);

                await this.ProcessBuildsAsync(httpMethod, context.Request.InputStream, output, applicationName, releaseNumber, buildNumber, variableName);
                return;
            }

            match = EntityRegex.Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                // Unlike the name segments, the entity type is not unescaped; it is compared later
                // against fixed words such as server and application-group.
                var entityType = match.Groups[1].Value;
                var entityName = Uri.UnescapeDataString(match.Groups[2].Value);
                var variableName = Uri.UnescapeDataString(match.Groups[3].Value ?? string.Empty);

                await this.ProcessEntityAsync(httpMethod, context.Request.InputStream, output, entityType, entityName, variableName);
                return;
            }

            // Reached when no pattern matched, for example /api/variables/ with nothing after it
            // or a builds path with too many segments.
            throw new HttpException(404, "Invalid URL endpoint.");
        }

        /// <summary>
        /// Handles the global scope, where every scope argument passed to the data layer is null.
        /// GET lists all globals as a JSON object or returns one value's stored bytes; POST or PUT
        /// without a name replaces the whole global set, and with a name stores one raw value;
        /// DELETE removes one named variable and does nothing if it is absent. Any other method
        /// yields 405.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessGlobalAsync(string httpMethod, Stream input, LoggedResponseStream output, string variableName)
        {
            // The check runs before the method is examined, so it applies to every method on this
            // route, including ones that end in 405.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageGlobalVariables_Read);
            if (httpMethod == "GET")
            {
                // The argument-free scope query serves as the global listing; the single GET
                // filters the same list by name.
                var allVariables = DB.Context.Default.Variables_GetVariablesForScope();
                if (string.IsNullOrEmpty(variableName))
                {
                    WriteVariables(allVariables, output);
                }
                else
                {
                    // Names match ignoring case, so a request for /global/path finds a variable
                    // stored as Path.
                    var variable = allVariables.FirstOrDefault(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase));
                    if (variable == null)
                    {
                        throw new HttpException(404, "Global variable not found.");
                    }

                    // The stored bytes are written unchanged rather than wrapped in JSON, so a
                    // value saved as hello comes back as exactly those five UTF-8 bytes.
                    await output.WriteAsync(variable.Variable_Value, 0, variable.Variable_Value.Length);
                }
            }
            else if ((httpMethod == "POST") || (httpMethod == "PUT"))
            {
                if (string.IsNullOrEmpty(variableName))
                {
                    //ManageAll semantics, expecting name/value object in payload
                    var vars = new Dictionary<string, VariableInfo>(StringComparer.OrdinalIgnoreCase);
                    // The dictionary is keyed ignoring case, so two JSON properties differing only
                    // in case, such as Foo and FOO, count as a duplicate and the request fails
                    // with 400 before anything is written.
                    JObject payload;
                    using (var reader = new ApiKeySecuredHandler.RequestInputStreamReader(input))
                    using (var jr = new JsonTextReader(reader))
                    {
                        // The whole body must be one JSON object; each property goes through
                        // GetVariableInfo, which rejects illegal names and malformed values.
                        payload = JObject.Load(jr);
                        foreach (var property in payload.Properties())
                        {
                            var varInfo = GetVariableInfo(property);
                            if (vars.ContainsKey(varInfo.Name))
                            {
                                throw new HttpException(400, "Variable " + varInfo.Name + " was specified more than once.");
                            }
                            vars.Add(varInfo.Name, varInfo);
                        }
                    }

                    using (var db = new DB.Context())
                    {
                        // All upserts and the deletion sweep share one transaction, and
                        // CommitTransaction is reached only when every step has succeeded.
                        db.BeginTransaction();
                        foreach (var variable in vars.Values)
                        {
                            // The type code comes from VariableInfo.ValueTypeCode, all scope
                            // arguments are null for a global variable, a null value is stored as
                            // empty bytes, and the payload's sensitive flag is passed through.
                            await db.Variables_CreateOrUpdateVariableAsync(variable.Name, variable.ValueTypeCode, UTF8Encoding.GetBytes(variable.Value ?? string.Empty), null, null, null, null, null, null, variable.Sensitive, false);
                        }

                        // Re-reading after the upserts and deleting every global not named in the
                        // payload gives replace semantics: with globals A and B stored and a body
                        // of {"A":"1","C":"2"}, A is updated, C created and B deleted. An empty
                        // object {} therefore deletes every global variable.
                        var globalVars = await db.Variables_GetVariablesForScopeAsync();
                        var varsToDelete = globalVars.Where(v => !vars.ContainsKey(v.Variable_Name)).ToList();
                        foreach (var varToDelete in varsToDelete)
                        {
                            await db.Variables_DeleteVariableAsync(varToDelete.Variable_Id);
                        }

                        db.CommitTransaction();
                    }
                }
                else
                {
                    //single operation, expecting raw string in payload
                    string value;
                    using (var reader = new ApiKeySecuredHandler.RequestInputStreamReader(input))
                    {
                        // The body is taken as the complete raw value, with no JSON parsing.
                        value = await reader.ReadToEndAsync();
                    }

                    // The type code comes from the value's prefix: @( gives V, %( gives M and
                    // anything else S, so @(a, b) is stored as V but @x as S. This write goes
                    // through the static DB call rather than a transaction and stores the variable
                    // as not sensitive.
                    DB.Variables_CreateOrUpdateVariable(variableName, value.StartsWith("@(") ? "V" : (value.StartsWith("%(") ? "M" : "S"), UTF8Encoding.GetBytes(value), null, null, null, null, null, null, false, false);
                }
            }
            else if (httpMethod == "DELETE")
            {
                // DELETE needs a name; removing the whole global set goes through POST with an
                // empty object instead.
                if (string.IsNullOrEmpty(variableName))
                    throw new HttpException(400, "Missing variable name.");

                //delete
                using (var db = new DB.Context())
                {
                    db.BeginTransaction();
                    var allVariables = await db.Variables_GetVariablesForScopeAsync();
                    // A missing variable is not an error: the transaction commits with no change
                    // and the response body is empty.
                    var variable = allVariables.Where(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (variable != null)
                    {
                        await db.Variables_DeleteVariableAsync(variable.Variable_Id);
                    }
                    db.CommitTransaction();
                }
            }
            else
            {
                throw new HttpException(405, "Method not supported.");
            }
        }

        /// <summary>
        /// Handles variables bound to a server, role and/or environment across the whole
        /// installation. GET writes them as a JSON array of objects with name, value, sensitive,
        /// server, role and environment; POST or PUT takes such an array and makes it the complete
        /// set of scoped variables, deleting the ones not listed. VariableResolver, built over the
        /// same DB context, turns ids into names for GET and the model's names into ids for writes.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessScopedAllAsync(string httpMethod, Stream input, LoggedResponseStream output)
        {
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageGlobalVariables_Read);
            if (httpMethod == "GET")
            {
                using (var db = new DB.Context())
                using (var streamWriter = new StreamWriter(output, UTF8Encoding, 16, true))
                using (var writer = new JsonTextWriter(streamWriter))
                {
                    // Variables_GetVariables returns variables of every scope; the loop below
                    // keeps only the ones whose scope names resolve.
                    var scopedVars = db.Variables_GetVariables().ToList();
                    var resolver = new VariableResolver(db);
                    writer.WriteStartArray();
                    foreach (var scopedVariable in scopedVars)
                    {
                        string serverName = resolver.GetServerName(scopedVariable.Server_Id);
                        string environmentName = resolver.GetEnvironmentName(scopedVariable.Environment_Id);
                        string roleName = resolver.GetRoleName(scopedVariable.ServerRole_Id);
                        string applicationName = null;
                        string applicationGroupName = null;
                        // An entry is written only when at least one of the server, environment or
                        // role names is non-null, so rows with none of these scopes are left out
                        // of the array.
                        if ((serverName ?? environmentName ?? roleName ?? applicationName ?? applicationGroupName) == null)
                            continue;
                        writer.WriteStartObject();
                        writer.WritePropertyName("name");
                        writer.WriteValue(scopedVariable.Variable_Name);
                        writer.WritePropertyName("value");
                        // Values are stored as UTF-8 bytes and decoded back to text for the JSON.
                        writer.WriteValue(UTF8Encoding.GetString(scopedVariable.Variable_Value));
                        writer.WritePropertyName("sensitive");
                        writer.WriteValue((bool)scopedVariable.Sensitive_Indicator);
                        writer.WritePropertyName("server");
                        writer.WriteValue(serverName);
                        writer.WritePropertyName("role");
                        writer.WriteValue(roleName);
                        writer.WritePropertyName("environment");
                        writer.WriteValue(environmentName);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
            }
            else if ((httpMethod == "POST") || (httpMethod == "PUT"))
            {
                ScopedVariableJsonModel[] variables;
                using (var reader = new ApiKeySecuredHandler.RequestInputStreamReader(input))
                using (var jr = new JsonTextReader(reader))
                {
                    try
                    {
                        // The body must be a JSON array of ScopedVariableJsonModel; any
                        // deserialization failure becomes a 400 carrying the serializer's message.
                        variables = new JsonSerializer().Deserialize<ScopedVariableJsonModel[]>(jr);
                    }
                    catch (Exception ex)
                    {
                        throw new HttpException(400, "Invalid scoped variable object: " + ex.Message);
                    }
                }

                using (var db = new DB.Context())
                {
                    // Resolution, upserts and deletes all run in one transaction that is committed
                    // only at the end.
                    db.BeginTransaction();
                    var resolver = new VariableResolver(db);
                    // Records every scope written so far; duplicates are detected by
                    // ResolvedVariable equality, and the same set later decides which stored rows
                    // survive.
                    var inclusedVars = new HashSet<ResolvedVariable>();
                    foreach (var variable in variables)
                    {
                        var resolved = resolver.ResolveScopedVariable(variable);
                        // A second entry equal to an earlier one fails the whole request with 400;
                        // earlier entries have already been written, but the commit is never
                        // reached.
                        if (!inclusedVars.Add(resolved))
                        {
                            throw new HttpException(400, "Variable " + variable.Name + " was specified more than once for the same scope.");
                        }

                        await resolved.WriteValueAsync(db, variable.Value, variable.Sensitive);
                    }

                    //deleting variables
                    var varsToDelete = new List<int>();
                    var existingVariables = db.Variables_GetVariables();
                    foreach (var varb in existingVariables)
                    {
                        // Rows with no server, role or environment id are skipped, so global and
                        // application-only variables are left alone by this sweep.
                        if ((varb.Server_Id ?? varb.ServerRole_Id ?? varb.Environment_Id) == null)
                            continue;
                        // Each remaining stored row is wrapped in a ResolvedVariable and kept only
                        // if an equal one came from the payload; ids are gathered first and
                        // deleted after the enumeration has finished.
                        if (!inclusedVars.Contains(new ResolvedVariable(varb)))
                            varsToDelete.Add(varb.Variable_Id);
                    }

                    foreach (var varID in varsToDelete)
                    {
                        await db.Variables_DeleteVariableAsync(varID);
                    }
                    db.CommitTransaction();
                }
            }
            else
            {
                throw new HttpException(405, "Method not allowed.");
            }

        }

        /// <summary>
        /// Works on one scoped variable described by a JSON object in the body rather than by the
        /// URL. POST or PUT resolves it and writes its value and sensitive flag; DELETE resolves
        /// it, searches the variables of that environment, role and server, and removes the row
        /// equal to it, doing nothing if none matches. This route has no GET, so reading goes
        /// through /scoped/all.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessScopedSingleAsync(string httpMethod, Stream input, LoggedResponseStream output)
        {
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageGlobalVariables_Read);
            if ((httpMethod == "POST") || (httpMethod == "PUT"))
            {
                ScopedVariableJsonModel variable;
                using (var reader = new ApiKeySecuredHandler.RequestInputStreamReader(input))
                using (var jr = new JsonTextReader(reader))
                {
                    variable = new JsonSerializer().Deserialize<ScopedVariableJsonModel>(jr);
                }

                using (var db = new DB.Context())
                {
                    db.BeginTransaction();
                    var resolver = new VariableResolver(db);
                    var resolved = resolver.ResolveScopedVariable(variable);


                    await resolved.WriteValueAsync(db, variable.Value, variable.Sensitive);

                    db.CommitTransaction();
                }
            }
            else if (httpMethod == "DELETE")
            {
                ScopedVariableJsonModel variable;
                using (var reader = new ApiKeySecuredHandler.RequestInputStreamReader(input))
                using (var jr = new JsonTextReader(reader))
                {
                    variable = new JsonSerializer().Deserialize<ScopedVariableJsonModel>(jr);
                }

                using (var db = new DB.Context())
                {
                    db.BeginTransaction();
                    var resolver = new VariableResolver(db);
                    var resolved = resolver.ResolveScopedVariable(variable);
                    // The candidates are narrowed by the resolved ids and then compared by
                    // ResolvedVariable equality, the same test the all route uses to decide what
                    // survives.
                    var allVars = await db.Variables_GetVariablesForScopeAsync(resolved.EnvironmentId, resolved.RoleId, resolved.ServerId);
                    var varb = allVars.Where(v => new ResolvedVariable(v).Equals(resolved)).FirstOrDefault();
                    if (varb != null)
                    {
                        await db.Variables_DeleteVariableAsync(varb.Variable_Id);
                    }
                    db.CommitTransaction();
                }
            }
            else
            {
                throw new HttpException(405, "Method not allowed.");
            }
        }

        /// <summary>
        /// Handles variables attached to one named server, role, environment, application or
        /// application group. The entity type word selects which of five nullable ids is filled in;
        /// the rest stay null, and the same five are passed to every query and write, keeping all
        /// work inside that one scope. Without a variable name, GET lists the scope and POST or PUT
        /// replaces it; with a name, GET returns the raw value, POST or PUT stores it and DELETE
        /// removes it. Everything runs in one transaction committed at the end.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessEntityAsync(string httpMethod, Stream input, LoggedResponseStream output, string entityType, string entityName, string variableName)
        {
            int? serverId = null;
            int? roleId = null;
            int? environmentId = null;
            int? applicationId = null;
            int? applicationGroupId = null;

            using (var db = new DB.Context())
            {
                // The transaction opens before the lookups, so a failure at any later step leaves
                // it uncommitted.
                db.BeginTransaction();

                // Type words and entity names are compared ignoring case, so /server/WEB01 finds a
                // server named web01.
                if (string.Equals(entityType, "server", StringComparison.OrdinalIgnoreCase))
                {
                    // The id stays null when no server in the Servers_GetServers(true) list has
                    // this name.
                    serverId = db.Servers_GetServers(true).FirstOrDefault(s => string.Equals(s.Server_Name, entityName, StringComparison.OrdinalIgnoreCase))?.Server_Id;
                    // The privilege check is made with the possibly null id before the 404 check,
                    // so it runs whether or not the server exists.
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageServerVariables_Read, serverId: serverId);
                    if (!serverId.HasValue)
                    {
                        throw new HttpException(404, "The specified server was not found.");
                    }
                }
                else if (string.Equals(entityType, "role", StringComparison.OrdinalIgnoreCase))
                {
                    roleId = db.ServerRoles_GetServerRoles().FirstOrDefault(r => string.Equals(r.ServerRole_Name, entityName, StringComparison.OrdinalIgnoreCase))?.ServerRole_Id;
                    // Role variables are checked against the server-variable task without any role
                    // id.
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageServerVariables_Read);
                    if (!roleId.HasValue)
                    {
                        throw new HttpException(404, "The specified role was not found.");
                    }
                }
                else if (string.Equals(entityType, "environment", StringComparison.OrdinalIgnoreCase))
                {
                    environmentId = db.Environments_GetEnvironments().FirstOrDefault(e => string.Equals(e.Environment_Name, entityName, StringComparison.OrdinalIgnoreCase))?.Environment_Id;
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageServerVariables_Read, environmentId: environmentId);
                    if (!environmentId.HasValue)
                    {
                        throw new HttpException(404, "The specified environment was not found.");
                    }
                }
                else if (string.Equals(entityType, "application", StringComparison.OrdinalIgnoreCase))
                {
                    // Applications are found through ApplicationCache rather than through the open
                    // DB context.
                    applicationId = ApplicationCache.GetApplication(entityName)?.Application_Id;
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageApplicationVariables_Read, applicationId: applicationId);
                    if (!applicationId.HasValue)
                    {
                        throw new HttpException(404, "The specified application was not found.");
                    }
                }
                else if (string.Equals(entityType, "application-group", StringComparison.OrdinalIgnoreCase))
                {
                    applicationGroupId = db.ApplicationGroups_GetApplicationGroups().FirstOrDefault(g => string.Equals(g.ApplicationGroup_Name, entityName, StringComparison.OrdinalIgnoreCase))?.ApplicationGroup_Id;
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageApplicationVariables_Read, applicationGroupId: applicationGroupId);
                    if (!applicationGroupId.HasValue)
                    {
                        throw new HttpException(404, "The specified application group was not found.");
                    }
                }
                else
                {
                    // Any other type word is rejected with 400 before the variable name or the
                    // method is looked at.
                    throw new HttpException(400, "Invalid entity type.");
                }

                if (string.IsNullOrEmpty(variableName))
                {
                    //manage all
                    if (httpMethod == "GET")
                    {
                        // The scope listing is written in the same name-keyed shape that POST
                        // accepts.
                        WriteVariables(db.Variables_GetVariablesForScope(environmentId, roleId, serverId, applicationGroupId, applicationId), output);
                    }
                    else if ((httpMethod == "POST") || (httpMethod == "PUT"))
                    {
                        //expecting name/value object in payload
                        var vars = new Dictionary<string, VariableInfo>(StringComparer.OrdinalIgnoreCase);
                        JObject payload;
                        using (var reader = new ApiKeySecuredHandler.RequestInputStreamReader(input))
                        using (var jr = new JsonTextReader(reader))
                        {
                            // Parsed exactly as on the global route: one JSON object whose
                            // property names must be unique ignoring case.
                            payload = JObject.Load(jr);
                            foreach (var property in payload.Properties())
                            {
                                var varInfo = GetVariableInfo(property);
                                if (vars.ContainsKey(varInfo.Name))
                                {
                                    throw new HttpException(400, "Variable " + varInfo.Name + " was specified more than once.");
                                }
                                vars.Add(varInfo.Name, varInfo);
                            }
                        }

                        foreach (var variable in vars.Values)
                        {
                            // Each payload variable is written with all five scope ids, so it
                            // lands in this entity's scope; the ids that do not apply are null.
                            await db.Variables_CreateOrUpdateVariableAsync(variable.Name, variable.ValueTypeCode, UTF8Encoding.GetBytes(variable.Value ?? string.Empty), environmentId, roleId, serverId, applicationGroupId, applicationId, null, variable.Sensitive, false);
                        }

                        // Replace semantics: any variable in this scope whose name, ignoring case,
                        // is absent from the payload is deleted; other scopes are untouched
                        // because the query is limited by the same ids.
                        var varables = await db.Variables_GetVariablesForScopeAsync(environmentId, roleId, serverId, applicationGroupId, applicationId);
                        var varsToDelete = varables.Where(v => !vars.ContainsKey(v.Variable_Name)).ToList();
                        foreach (var varToDelete in varsToDelete)
                        {
                            await db.Variables_DeleteVariableAsync(varToDelete.Variable_Id);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }
                else
                {
                    // Looked up once before branching on the method; GET requires it to exist, and
                    // DELETE does nothing when it is null.
                    var variable = db.Variables_GetVariablesForScope(environmentId, roleId, serverId, applicationGroupId, applicationId).FirstOrDefault(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase));

                    //single operation
                    if (httpMethod == "GET")
                    {
                        if (variable == null)
                            throw new HttpException(404, "Variable not found.");

                        // The stored bytes are returned as they are, without JSON wrapping.
                        output.Write(variable.Variable_Value, 0, variable.Variable_Value.Length);
                    }
                    else if ((httpMethod == "POST") || (httpMethod == "PUT"))
                    {
                        //expecting raw string in payload
                        string value;
                        using (var reader = new ApiKeySecuredHandler.RequestInputStreamReader(input))
                        {
                            value = await reader.ReadToEndAsync();
                        }

                        // Same prefix rule as the global single write: @( for V, %( for M,
                        // otherwise S; the variable is stored as not sensitive.
                        await db.Variables_CreateOrUpdateVariableAsync(variableName, value.StartsWith("@(") ? "V" : (value.StartsWith("%(") ? "M" : "S"), UTF8Encoding.GetBytes(value), environmentId, roleId, serverId, applicationGroupId, applicationId, null, false, false);
                    }
                    else if (httpMethod == "DELETE")
                    {
                        //delete
                        if (variable != null)
                        {
                            await db.Variables_DeleteVariableAsync(variable.Variable_Id);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }

                // Reached only when nothing above threw, including for GET, which commits a
                // transaction that made no changes.
                db.CommitTransaction();
            }
        }

        /// <summary>
        /// Manages variables attached to one release, located by application name and release
        /// number. The application id comes from ApplicationCache and the release from
        /// Releases_GetReleaseSlim; a missing one gives 404, after the application privilege check.
        /// Variables are then listed, replaced, read, stored or deleted by release id, with deletes
        /// keyed by release id and variable name rather than by a variable id.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessReleasesAsync(string httpMethod, Stream input, LoggedResponseStream output, string applicationName, string releaseNumber, string variableName)
        {
            using (var db = new DB.Context())
            {
                db.BeginTransaction();
                var applicationId = ApplicationCache.GetApplication(applicationName)?.Application_Id;

                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageApplicationVariables_Read, applicationId: applicationId);
                if (!applicationId.HasValue)
                {
                    throw new HttpException(404, "The specified application was not found.");
                }

                // Only reached with a non-null application id, so reading Value cannot throw here.
                var release = db.Releases_GetReleaseSlim(applicationId.Value, releaseNumber);
                if (release == null)
                {
                    throw new HttpException(404, "The specified release was not found.");
                }

                if (string.IsNullOrEmpty(variableName))
                {
                    //ManageAll semantics, expecting name/value object in payload
                    if (httpMethod == "GET")
                    {
                        WriteVariables(db.Variables_GetReleaseVariables(release.Release_Id), output);
                    }
                    else if ((httpMethod == "POST") || (httpMethod == "PUT"))
                    {
                        var vars = new Dictionary<string, VariableInfo>(StringComparer.OrdinalIgnoreCase);
                        JObject payload;
                        using (var reader = new ApiKeySecuredHandler.RequestInputStreamReader(input))
                        using (var jr = new JsonTextReader(reader))
                        {
                            payload = JObject.Load(jr);
                            foreach (var property in payload.Properties())
                            {
                                var varInfo = GetVariableInfo(property);
                                if (vars.ContainsKey(varInfo.Name))
                                {
                                    throw new HttpException(400, "Variable " + varInfo.Name + " was specified more than once.");
                                }
                                vars.Add(varInfo.Name, varInfo);
                            }
                        }

                        foreach (var variable in vars.Values)
                        {
                            // Upserts through the release-specific call, passing the type code and
                            // the payload's sensitive flag.
                            await db.Variables_CreateOrUpdateReleaseVariableAsync(release.Release_Id, variable.Name, variable.ValueTypeCode, UTF8Encoding.GetBytes(variable.Value ?? string.Empty), variable.Sensitive, false);
                        }

                        // Release variables not named in the payload are deleted; with X and Y
                        // stored and a body of {"X":"1"}, only X remains.
                        var releaseVars = await db.Variables_GetReleaseVariablesAsync(release.Release_Id);
                        var varsToDelete = releaseVars.Where(v => !vars.ContainsKey(v.Variable_Name)).ToList();
                        foreach (var varToDelete in varsToDelete)
                        {
                            await db.Variables_DeleteReleaseVariableAsync(varToDelete.Release_Id, varToDelete.Variable_Name);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }
                else
                {
                    // Found ignoring case; DELETE then passes the stored spelling of the name, so
                    // a request for /debug removes a variable saved as Debug.
                    var variable = db.Variables_GetReleaseVariables(release.Release_Id).FirstOrDefault(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase));
                    //single operation
                    if (httpMethod == "GET")
                    {
                        if (variable == null)
                            throw new HttpException(404, "Variable not found.");

                        output.Write(variable.Variable_Value, 0, variable.Variable_Value.Length);
                    }
                    else if ((httpMethod == "POST") || (httpMethod == "PUT"))
                    {
                        //expecting raw string in payload
                        string value;
                        using (var reader = new ApiKeySecuredHandler.RequestInputStreamReader(input))
                        {
                            value = await reader.ReadToEndAsync();
                        }

                        // The type code follows the same @( and %( prefix rule as the other
                        // single-value writes.
                        await db.Variables_CreateOrUpdateReleaseVariableAsync(release.Release_Id, variableName, value.StartsWith("@(") ? "V" : (value.StartsWith("%(") ? "M" : "S"), UTF8Encoding.GetBytes(value), null, false);
                    }
                    else if (httpMethod == "DELETE")
                    {
                        //delete
                        if (variable != null)
                        {
                            await db.Variables_DeleteReleaseVariableAsync(release.Release_Id, variable.Variable_Name);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }

                db.CommitTransaction();
            }

        }

        /// <summary>
        /// Does for one build what the release handler does for a release, locating it by
        /// application name, release number and build number through Builds_GetBuild; both the
        /// builds and packages URL forms arrive here. Listing, replacing, reading, storing and
        /// deleting all work on the build id, and deletes are keyed by build id and variable name.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessBuildsAsync(string httpMethod, Stream input, LoggedResponseStream output, string applicationName, string releaseNumber, string buildNumber, string variableName)
        {
            using (var db = new DB.Context())
            {
                db.BeginTransaction();
                var applicationId = ApplicationCache.GetApplication(applicationName)?.Application_Id;

                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageApplicationVariables_Read, applicationId: applicationId);
                if (!applicationId.HasValue)
                {
                    throw new HttpException(404, "The specified application was not found.");
                }

                // All three path parts take part in the lookup; an unknown combination gives 404.
                var build = db.Builds_GetBuild(applicationId.Value, releaseNumber, buildNumber);
                if (build == null)
                {
                    throw new HttpException(404, "The specified build was not found.");
                }

                if (string.IsNullOrEmpty(variableName))
                {
                    //ManageAll semantics, expecting name/value object in payload
                    if (httpMethod == "GET")
                    {
                        WriteVariables(db.Variables_GetBuildVariables(build.Build_Id), output);
                    }
                    else if ((httpMethod == "POST") || (httpMethod == "PUT"))
                    {
                        var vars = new Dictionary<string, VariableInfo>(StringComparer.OrdinalIgnoreCase);
                        JObject payload;
                        using (var reader = new ApiKeySecuredHandler.RequestInputStreamReader(input))
                        using (var jr = new JsonTextReader(reader))
                        {
                            payload = JObject.Load(jr);
                            foreach (var property in payload.Properties())
                            {
                                var varInfo = GetVariableInfo(property);
                                if (vars.ContainsKey(varInfo.Name))
                                {
                                    throw new HttpException(400, "Variable " + varInfo.Name + " was specified more than once.");
                                }
                                vars.Add(varInfo.Name, varInfo);
                            }
                        }

                        foreach (var variable in vars.Values)
                        {
                            await db.Variables_CreateOrUpdateBuildVariableAsync(build.Build_Id, variable.Name, variable.ValueTypeCode, UTF8Encoding.GetBytes(variable.Value ?? string.Empty), variable.Sensitive, false);
                        }

                        var buildVars = await db.Variables_GetBuildVariablesAsync(build.Build_Id);
                        // As on the other routes, build variables missing from the payload,
                        // compared ignoring case, are deleted.
                        var varsToDelete = buildVars.Where(v => !vars.ContainsKey(v.Variable_Name)).ToList();
                        foreach (var varToDelete in varsToDelete)
                        {
                            await db.Variables_DeleteBuildVariableAsync(varToDelete.Build_Id, varToDelete.Variable_Name);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }
                else
                {
                    var variable = db.Variables_GetBuildVariables(build.Build_Id).FirstOrDefault(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase));
                    //single operation
                    if (httpMethod == "GET")
                    {
                        if (variable == null)
                            throw new HttpException(404, "Variable not found.");

                        output.Write(variable.Variable_Value, 0, variable.Variable_Value.Length);
                    }
                    else if ((httpMethod == "POST") || (httpMethod == "PUT"))
                    {
                        //expecting raw string in payload
                        string value;
                        using (var reader = new ApiKeySecuredHandler.RequestInputStreamReader(input))
                        {
                            value = await reader.ReadToEndAsync();
                        }

                        // Stored as not sensitive, with the type code chosen by the @( or %(
                        // prefix.
                        await db.Variables_CreateOrUpdateBuildVariableAsync(build.Build_Id, variableName, value.StartsWith("@(") ? "V" : (value.StartsWith("%(") ? "M" : "S"), UTF8Encoding.GetBytes(value), false, false);
                    }
                    else if (httpMethod == "DELETE")
                    {
                        //delete
                        if (variable != null)
                        {
                            await db.Variables_DeleteBuildVariableAsync(build.Build_Id, variable.Variable_Name);
                        }
                    }
                    else
                    {
                        throw new HttpException(405, "Method not allowed.");
                    }
                }

                db.CommitTransaction();
            }
        }

        /// <summary>
        /// Adapts a payload property to the name and token overload.
        /// </summary>
        private static VariableInfo GetVariableInfo(JProperty property) => GetVariableInfo(property.Name, property.Value);
        /// <summary>
        /// Turns one payload entry into a VariableInfo. A plain string is the value and leaves
        /// Sensitive false; an object may hold only value and sensitive, must have value, and if
        /// sensitive is present it must be a JSON boolean. Numbers, arrays, null and other tokens
        /// are rejected with 400, so {"A": 5} fails while {"A": "5"} succeeds.
        /// </summary>
        private static VariableInfo GetVariableInfo(string name, JToken token)
        {
            // The name is checked first, so an illegal name fails even when its value is well
            // formed.
            if (!RuntimeVariableName.IsLegalVariableName(name))
            {
                throw new HttpException(400, name + " is not a legal variable name.");
            }

            if (token.Type == JTokenType.String)
            {
                return new VariableInfo { Name = name, Value = (string)token };
            }
            else if (token.Type == JTokenType.Object)
            {
                var obj = (JObject)token;
                // Except uses the default case-sensitive comparison, so a property spelled Value
                // or Sensitive counts as illegal.
                var illegalProperties = obj.Properties().Select(p => p.Name).Except(new[] { "value", "sensitive" });
                if (illegalProperties.Any())
                {
                    throw new HttpException(400, "Invalid variable " + name + ": only \"value\" and \"sensitive\" are legal properties of a variable object.");
                }
                var value = (string)obj.Property("value");
                // A missing value property yields null and is rejected; an empty string is
                // accepted.
                if (value == null)
                {
                    throw new HttpException(400, "Invalid variable " + name + ": missing \"value\" property.");
                }
                var sensitive = obj.Property("sensitive");
                if (sensitive == null)
                {
                    return new VariableInfo { Name = name, Value = value };
                }
                else if (sensitive.Value == null || (sensitive.Value.Type != JTokenType.Boolean))
                {
                    throw new HttpException(400, "Invalid variable " + name + ": when \"sensitive\" is included; its value must be either true or false.");
                }
                return new VariableInfo { Name = name, Value = value, Sensitive = (bool)sensitive };
            }
            else
            {
                throw new HttpException(400, "Invalid variable " + name + ": property value must be either a string or a variable object.");
            }

        }

        /// <summary>
        /// Common flattened row with the value already decoded from UTF-8, letting the three
        /// variable table types share one JSON writer.
        /// </summary>
        private sealed class VariableShim
        {
            public string Variable_Name { get; set; }
            public string Variable_Value { get; set; }
            public bool Sensitive_Indicator { get; set; }
        }

        /// <summary>
        /// One parsed entry of a whole-scope payload; Value is the text to store and Sensitive
        /// defaults to false.
        /// </summary>
        private sealed class VariableInfo
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public bool Sensitive { get; set; }
            public string ValueTypeCode
            {
                get
                {
                    var value = this.Value;

                    if (value == null)
                        return "S";

                    if (value.StartsWith("@"))
                        return "V";

                    if (value.StartsWith("%"))
                        return "M";

                    return "S";
                }
            }
        }

        /// <summary>
        /// Each overload projects table rows to VariableShim, decoding the byte value as UTF-8, and
        /// delegates; the projection runs lazily while the writer iterates.
        /// </summary>
        private static void WriteVariables(IEnumerable<Data.Tables.Variables> variables, Stream output) => WriteVariables(variables.Select(v => new VariableShim { Variable_Name = v.Variable_Name, Variable_Value = UTF8Encoding.GetString(v.Variable_Value), Sensitive_Indicator = (bool)v.Sensitive_Indicator }), output);
        private static void WriteVariables(IEnumerable<ReleaseVariables> variables, Stream output) => WriteVariables(variables.Select(v => new VariableShim { Variable_Name = v.Variable_Name, Variable_Value = UTF8Encoding.GetString(v.Variable_Value), Sensitive_Indicator = (bool)v.Sensitive_Indicator }), output);
        private static void WriteVariables(IEnumerable<BuildVariables> variables, Stream output) => WriteVariables(variables.Select(v => new VariableShim { Variable_Name = v.Variable_Name, Variable_Value = UTF8Encoding.GetString(v.Variable_Value), Sensitive_Indicator = (bool)v.Sensitive_Indicator }), output);

        /// <summary>
        /// Writes one JSON object keyed by variable name. Non-sensitive variables appear as plain
        /// strings and sensitive ones as {"value":...,"sensitive":true}, the same forms
        /// GetVariableInfo accepts, so a GET response can be posted back unchanged.
        /// </summary>
        private static void WriteVariables(IEnumerable<VariableShim> variables, Stream output)
        {
            // The StreamWriter uses a 16-byte buffer and leaveOpen true: disposing the writers
            // flushes the JSON but leaves the response stream open.
            using (var streamWriter = new StreamWriter(output, UTF8Encoding, 16, true))
            using (var writer = new JsonTextWriter(streamWriter))
            {
                writer.WriteStartObject();
                foreach (var variable in variables)
                {
                    writer.WritePropertyName(variable.Variable_Name);
                    // The object form is used only for sensitive variables, so the sensitive
                    // property it writes is always true.
                    if (variable.Sensitive_Indicator)
                    {
                        writer.WriteStartObject();
                        writer.WritePropertyName("value");
                        writer.WriteValue(variable.Variable_Value);
                        writer.WritePropertyName("sensitive");
                        writer.WriteValue(variable.Sensitive_Indicator);
                        writer.WriteEndObject();
                    }
                    else
                    {
                        writer.WriteValue(variable.Variable_Value);
                    }
                }
                writer.WriteEndObject();
            }
        }
    }
}
