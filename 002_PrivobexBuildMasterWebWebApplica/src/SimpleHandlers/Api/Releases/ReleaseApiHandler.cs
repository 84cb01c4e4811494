/*
 * Serves the release and build part of the JSON web API under /api/releases. The entry method
 * checks that the API key allows this API and impersonates through it. It then splits the path
 * into at most two segments and picks an action from those segments and the HTTP method. Each
 * action reads its input model from the request, resolves application, release and build
 * identifiers, checks a privilege, and reads or changes data through DB, the BuildMaster API,
 * BuildModel or PipelineCache. All actions write to one shared JSON writer: list endpoints always
 * emit an array, create endpoints emit one object, and cancel, restore and reject emit an empty
 * array. Failures surface as HttpException with 400, 403, 404, 405 or 422.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using static Privobex.AH;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// Every path under /api/releases reaches this handler; the regex below decides which paths
    /// actually map to an action.
    /// </summary>
    [RegexUrl("/api/releases", ".*")]
    internal sealed class ReleaseApiHandler : BuildMasterApiKeySecuredHandler
    {
        /// <summary>
        /// Captures up to two path segments after /api/releases into groups 1 and 2. For example,
        /// "/api/releases/builds/deploy" gives "builds" and "deploy", and "/api/releases" leaves
        /// both empty. Because of the trailing $, a third segment or a trailing slash makes the
        /// match fail, which becomes a 404.
        /// </summary>
        private static readonly LazyRegex ReleaseApiRegex = new LazyRegex(@"/api/releases(/(?<1>[^/]+))?(/(?<2>[^/]+))?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        protected override bool AllowGZip => true;

        protected override async Task ProcessRequestAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            // A missing key and a key without the release permission get separate 403 messages. A
            // key text that resolves to no stored key (Key is null) gets the second message.
            if (string.IsNullOrEmpty(apiKey.KeyText))
                throw new HttpException(403, "An API key is required to use the Release & Build Deployment API.");
            if (apiKey.Key == null || !((ApiKey) apiKey.Key).AllowReleaseAndPackageDeploymentApi)
                throw new HttpException(403, "The specified API key does not permit access to the Release & Build Deployment API.");

            // Runs once, before dispatch and before any action's ValidatePrivileges call, for
            // every request that passes the key checks.
            BuildMasterApiKeySecuredHandler.HandleUserImpersonation(context, apiKey.Key);

            // AbsolutePath leaves out the query string, so query parameters never affect which
            // endpoint is chosen.
            var match = ReleaseApiHandler.ReleaseApiRegex.Match(context.Request.Url.AbsolutePath);
            if (!match.Success)
                throw new HttpException(404, "Invalid URL endpoint.");

            // Compares a capture group with an endpoint name, ignoring case, using group 1 unless
            // told otherwise. A group that did not participate has an empty Value, so it never
            // equals a name.
            bool isMatch(string value, int group = 1) => string.Equals(match.Groups[group].Value, value, StringComparison.OrdinalIgnoreCase);

            // Rewinds the body so the FromRequest parsers below read it from the start, even if
            // something earlier has already read it.
            context.Request.InputStream.Position = 0;
            context.Response.ContentType = "application/json";
            // "?indent=true", in any case, turns on indented output; any other value or no value
            // gives compact JSON.
            bool indent = string.Equals(context.Request.QueryString["indent"], "true", StringComparison.OrdinalIgnoreCase);

            // The StreamWriter is created with leaveOpen set to true. Disposing the JSON writer at
            // the end of this block therefore flushes into the response stream without closing it.
            using (var jsonWriter = new JsonTextWriter(new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true)) { Formatting = indent ? Formatting.Indented : Formatting.None })
            {
                // A bare /api/releases lists releases. GET and POST are both accepted, so the
                // filter can come from the query or the body.
                if (string.IsNullOrEmpty(match.Groups[1].Value) && string.IsNullOrEmpty(match.Groups[2].Value))
                {
                    EnsureMethod(context, "GET", "POST");
                    await ListReleasesAsync(jsonWriter, ReleaseJsonModel.FromRequest(context.Request));
                }
                else if (isMatch("create") && string.IsNullOrEmpty(match.Groups[2].Value))
                {
                    EnsureMethod(context, "POST", "PUT");
                    await CreateReleaseAsync(jsonWriter, ReleaseJsonModel.FromRequest(context.Request));
                }
                else if (isMatch("create-from-template") && string.IsNullOrEmpty(match.Groups[2].Value))
                {
                    EnsureMethod(context, "POST", "PUT");
                    await CreateReleaseFromTemplateAsync(jsonWriter, CreateReleaseFromTemplateInput.FromRequest(context.Request));
                }
                else if (isMatch("cancel") && string.IsNullOrEmpty(match.Groups[2].Value))
                {
                    EnsureMethod(context, "POST", "PUT");
                    await CancelReleaseAsync(jsonWriter, CancelReleaseInput.FromRequest(context.Request));
                }
                else if (isMatch("restore") && string.IsNullOrEmpty(match.Groups[2].Value))
                {
                    EnsureMethod(context, "POST", "PUT");
                    await RestoreReleaseAsync(jsonWriter, RestoreReleaseInput.FromRequest(context.Request));
                }
                else if (isMatch("builds") || isMatch("packages"))
                {
                    if(string.IsNullOrEmpty(match.Groups[2].Value))
                    {
                        EnsureMethod(context, "GET", "POST");
                        await ListBuildsAsync(jsonWriter, BuildJsonModel.FromRequest(context.Request));
                    }
                    else if(isMatch("create", 2))
                    {
                        EnsureMethod(context, "POST", "PUT");
                        await CreateBuildAsync(jsonWriter, BuildJsonModel.FromRequest(context.Request));
                    }
                    else if (isMatch("deployments", 2))
                    {
                        EnsureMethod(context, "GET", "POST");
                        await ListDeploymentsAsync(jsonWriter, DeploymentJsonModel.FromRequest(context.Request));
                    }
                    else if (isMatch("deploy", 2))
                    {
                        EnsureMethod(context, "POST", "PUT");
                        await DeployBuildAsync(jsonWriter, DeployBuildInput.FromRequest(context.Request));
                    }
                    else if(isMatch("reject", 2))
                    {
                        // Reject is the only action that accepts DELETE as well as POST.
                        EnsureMethod(context, "POST", "DELETE");
                        await RejectBuildAsync(jsonWriter, RejectBuildInput.FromRequest(context.Request));
                    }
                    else
                    {
                        throw new HttpException(404, "Invalid URL endpoint.");
                    }
                }
                else
                {
                    throw new HttpException(404, "Invalid URL endpoint.");
                }
            }
        }

        /// <summary>
        /// Writes a JSON array of releases. It holds one entry when an ID is given; otherwise it
        /// holds every release that passes the filters.
        /// </summary>
        private static async Task ListReleasesAsync(JsonWriter jsonWriter, ReleaseJsonModel filter)
        {
            var serializer = new JsonSerializer();
            if (filter.Id > 0)
            {
                // The release and its deployables are both loaded before the null check, with
                // null-propagated IDs standing in for a missing release.
                var release = await DB.Releases_GetReleaseByIdAsync(filter.Id);
                var deployables = await DB.Releases_GetReleaseDeployablesAsync(release?.Application_Id, release?.Release_Id);

                // The privilege check comes before the 404. For a missing release it is checked
                // against a null application ID.
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageReleases, null, release?.Application_Id, null, null);

                if (release == null)
                    throw new HttpException(404, $"Release (ID={filter.Id}) not found.");

                // Even a single release is wrapped in an array, so callers parse the same shape as
                // for the filtered list.
                jsonWriter.WriteStartArray();
                serializer.Serialize(jsonWriter, new ReleaseJsonModel(release, deployables));
                jsonWriter.WriteEndArray();
                jsonWriter.Flush();
            }
            else
            {
                int? applicationId = ResolveApplicationId(filter.ApplicationId, filter.ApplicationName);

                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageReleases, null, applicationId, null, null);

                // The status "canceled" in any case is sent as "Cancelled"; other values, and
                // null, pass through unchanged. For example, status=CANCELED queries "Cancelled".
                var releases = await DB.Releases_GetReleasesAsync(applicationId, filter.Status?.Equals("canceled", StringComparison.OrdinalIgnoreCase) == true ? "Cancelled" : filter.Status);
                // Number, name and pipeline are filtered in memory after the database query,
                // ignoring case, and a null filter lets every row through. The query is deferred,
                // so the filters and the per-release deployables call run inside the foreach below
                // while the array is being written.
                var models = from r in releases
                             where (filter.Number == null || string.Equals(r.Release_Number, filter.Number, StringComparison.OrdinalIgnoreCase))
                             where (filter.Name == null || string.Equals(r.Release_Name, filter.Name, StringComparison.OrdinalIgnoreCase))
                             where (filter.PipelineName == null || string.Equals(r.Pipeline_Name, filter.PipelineName, StringComparison.OrdinalIgnoreCase))
                             select new ReleaseJsonModel(r, DB.Releases_GetReleaseDeployables());

                jsonWriter.WriteStartArray();
                foreach (var release in models)
                {
                    serializer.Serialize(jsonWriter, release);
                }
                jsonWriter.WriteEndArray();
                jsonWriter.Flush();
            }
        }
        /// <summary>
        /// Same shape as ListReleasesAsync, for builds: one build by ID, otherwise a filtered list.
        /// The list is always wrapped in a JSON array.
        /// </summary>
        private static async Task ListBuildsAsync(JsonWriter jsonWriter, BuildJsonModel filter)
        {
            var serializer = new JsonSerializer();
            if (filter.Id > 0)
            {
                var build = await DB.Builds_GetBuildSlimByIdAsync(filter.Id);
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageReleases, null, build?.Application_Id, null, null);
                if (build == null)
                    throw new HttpException(404, $"Build (ID={filter.Id}) not found.");

                jsonWriter.WriteStartArray();
                serializer.Serialize(jsonWriter, new BuildJsonModel(build));
                jsonWriter.WriteEndArray();
                jsonWriter.Flush();
            }
            else
            {
                var applicationId = ResolveApplicationId(filter.ApplicationId, filter.ApplicationName);
                var releaseNumber = filter.ReleaseNumber;
                // A positive ReleaseId overrides the application and release number taken from the
                // filter, using the values stored on that release.
                if(filter.ReleaseId > 0)
                {
                    var release = await DB.Releases_GetReleaseByIdAsync(filter.ReleaseId);
                    applicationId = release.Application_Id;
                    releaseNumber = release.Release_Number;
                }

                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageReleases, null, applicationId, null, null);

                // Only application, release number and status go to the database. The remaining
                // filters are applied in memory below.
                var results = await DB.Builds_GetBuildsSlimAsync(applicationId, releaseNumber, filter.Status);

                var models = from p in results
                             where (filter.Number == null || string.Equals(p.Build_Number, filter.Number, StringComparison.OrdinalIgnoreCase))
                             where (filter.ReleaseName == null || string.Equals(p.Release_Name, filter.ReleaseName, StringComparison.OrdinalIgnoreCase))
                             where (filter.PipelineName == null || string.Equals(p.Pipeline_Name, filter.PipelineName, StringComparison.OrdinalIgnoreCase))
                             where (filter.FurthestStage == null || string.Equals(p.Furthest_PipelineStage_Name, filter.FurthestStage, StringComparison.OrdinalIgnoreCase))
                             select new BuildJsonModel(p);

                jsonWriter.WriteStartArray();
                foreach (var package in models)
                {
                    serializer.Serialize(jsonWriter, package);
                }
                jsonWriter.WriteEndArray();
                jsonWriter.Flush();
            }
        }
        /// <summary>
        /// Lists deployments, either one by ID or a filtered set. The filtered set is reduced to
        /// one entry per parent stage execution.
        /// </summary>
        private static async Task ListDeploymentsAsync(JsonWriter jsonWriter, DeploymentJsonModel filter)
        {
            var serializer = new JsonSerializer();
            if (filter.Id > 0)
            {
                DeploymentJsonModel dmodel = null;
                // The ID is first looked up as a stage deployment execution and only then as a
                // target execution. If both exist, the stage execution wins.
                var stageExec = await DB.Executions_GetPipelineStageDeploymentExecutionAsync(filter.Id);
                if(stageExec != null)
                {
                    dmodel = new DeploymentJsonModel(stageExec);
                }
                else
                {
                    var target = await DB.Builds_GetPipelineStageTargetExecutionAsync(filter.Id);
                    if(target != null)
                    {
                        dmodel = new DeploymentJsonModel(target);
                    }
                }

                // Here the 404 comes before the privilege check, which then uses the application
                // ID held by the resolved model.
                if (dmodel == null)
                    throw new HttpException(404, $"Deployment (ID={filter.Id}) not found.");

                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageReleases, null, dmodel.ApplicationId, null, null);

                jsonWriter.WriteStartArray();
                serializer.Serialize(jsonWriter, dmodel);
                jsonWriter.WriteEndArray();
                jsonWriter.Flush();
            }
            else
            {
                var buildNumber = filter.BuildNumber;
                var releaseNumber = filter.ReleaseNumber;
                var applicationId = AH.NullIf(filter.ApplicationId, 0);
                // BuildId takes precedence over ReleaseId. Either one replaces the numbers and
                // application ID from the filter with stored values.
                if(filter.BuildId > 0)
                {
                    var build = await DB.Builds_GetBuildByIdAsync(filter.BuildId);
                    buildNumber = build.Build_Number;
                    releaseNumber = build.Release_Number;
                    applicationId = build.Application_Id;
                }
                else if (filter.ReleaseId > 0)
                {
                    var release = await DB.Releases_GetReleaseByIdAsync(filter.ReleaseId);
                    releaseNumber = release.Release_Number;
                    applicationId = release.Application_Id;
                }

                // Name-based resolution is only used when neither a build nor a release lookup
                // supplied an application ID.
                if(applicationId == null)
                {
                    applicationId = ResolveApplicationId(filter.ApplicationId, filter.ApplicationName);
                }

                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageReleases, null, applicationId, null, null);

                // The database narrows by application, release, build and stage name. Release
                // name, environment, pipeline and status are filtered in memory below.
                var results = await DB.Builds_GetStageTargetExecutionsAsync(applicationId, releaseNumber, buildNumber, null, filter.PipelineStageName, null);

                // The filters run on individual target executions before grouping, so a group is
                // output if any of its targets passes. The status filter compares each target's
                // status as computed by GetDeploymentStatus. For example, three targets under
                // stage execution 42 become one entry built from the first of them, and a target
                // with no parent is grouped under its own Execution_Id.
                var models = from targetExec in results
                             where (filter.ReleaseName == null || string.Equals(targetExec.Release_Name, filter.ReleaseName, StringComparison.OrdinalIgnoreCase))
                             where (filter.EnvironmentId == null || (targetExec.Environment_Id == filter.EnvironmentId))
                             where (filter.EnvironmentName == null || string.Equals(targetExec.Environment_Name, filter.EnvironmentName, StringComparison.OrdinalIgnoreCase))
                             where (filter.PipelineName == null || string.Equals(targetExec.Pipeline_Name, filter.PipelineName, StringComparison.OrdinalIgnoreCase))
                             where (filter.Status == null || DeploymentJsonModel.GetDeploymentStatus(targetExec).Equals(filter.Status, StringComparison.OrdinalIgnoreCase))
                             // select by parent execution to confirm to deployment behavior
                             // when a parent execution has failed, the targets will children of that parent will have a less specific status
                             group targetExec by targetExec.PipelineStageDeploymentExecution_Id ?? targetExec.Execution_Id into stageExecs
                             select new DeploymentJsonModel(stageExecs.First());

                jsonWriter.WriteStartArray();
                foreach (var deployment in models)
                {
                    serializer.Serialize(jsonWriter, deployment);
                }
                jsonWriter.WriteEndArray();
                jsonWriter.Flush();
            }
        }

        /// <summary>
        /// Creates a release through the BuildMaster API, then reloads it from the database and
        /// writes it as one JSON object, not wrapped in an array.
        /// </summary>
        private static async Task CreateReleaseAsync(JsonWriter jsonWriter, ReleaseJsonModel release)
        {
            var applicationId = ResolveApplicationId(release.ApplicationId, release.ApplicationName);

            // The privilege is checked before the required-argument checks, against a null
            // application when neither ID nor name resolved.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.CreateRelease, null, applicationId, null, null);

            if (applicationId == null)
                throw new HttpException(400, "An application name or ID is required.");
            if (release.PipelineName == null)
                throw new HttpException(400, "A pipeline name or ID is required.");

            List<ReleaseDeployable> deployables = new List<ReleaseDeployable>();
            if(release.Deployables != null)
            {
                // Each deployable is looked up by name, and the first result found is used for the
                // release's deployable snapshot.
                foreach(var d in release.Deployables)
                {
                    var deployable = DB.Context.Default.Applications_FindDeployables(d.Name, 1).FirstOrDefault();
                    deployables.Add(new ReleaseDeployable(deployable.Deployable_Id));
                }
            }
            string commitedReleaseNumber;
            try
            {
                // The release number returned here, not release.Number, is the one used to reload
                // the release below.
                commitedReleaseNumber = BuildMaster.API.Releases.CreateRelease(
                    applicationId.Value,
                    release.PipelineName,
                    release.Number,
                    release.Name,
                    variables: release.Variables,
                    deployableSnapshot: deployables
                );
            }
            catch (Exception ex)
            {
                // Any failure inside the API call becomes a 400 whose message is prefixed with
                // "CreateRelease Failed: ".
                throw new HttpException(400, "CreateRelease Failed: " + ex.Message);
            }
            // Reloads the stored release so the response shows its committed state, using the
            // first extended row for both the deployables lookup and the output model.
            var releaseData = await DB.Releases_GetReleaseAsync(applicationId, commitedReleaseNumber);
            var releaseDeployables = DB.Context.Default.Releases_GetReleaseDeployables(applicationId, releaseData.Releases_Extended.First().Release_Id).ToList();
            var serializer = new JsonSerializer();
            serializer.Serialize(jsonWriter, new ReleaseJsonModel(releaseData.Releases_Extended.First(), releaseDeployables));
            jsonWriter.Flush();
        }
        /// <summary>
        /// Works like CreateReleaseAsync, but builds the release from a named template and requires
        /// a non-blank release number up front. API errors are passed on as a 400 with the bare
        /// exception message.
        /// </summary>
        private static async Task CreateReleaseFromTemplateAsync(JsonWriter jsonWriter, CreateReleaseFromTemplateInput release)
        {
            var applicationId = ResolveApplicationId(release.ApplicationId, release.ApplicationName);

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.CreateRelease, null, applicationId, null, null);

            if (applicationId == null)
                throw new HttpException(400, "An application name or ID is required.");
            if (string.IsNullOrWhiteSpace(release.ReleaseNumber))
                throw new HttpException(400, "A release number is required.");

            string commitedReleaseNumber;
            try
            {
                commitedReleaseNumber = BuildMaster.API.Releases.CreateReleaseFromTemplate(
                    applicationId.Value,
                    release.Template,
                    release.ReleaseNumber,
                    release.ReleaseName,
                    release.Variables,
                    null,
                    pipelineName: release.PipelineName
                );
            }
            catch (Exception ex)
            {
                throw new HttpException(400, ex.Message);
            }
            var releaseData = await DB.Releases_GetReleaseAsync(applicationId, commitedReleaseNumber);
            var releaseDeployables = DB.Context.Default.Releases_GetReleaseDeployables(applicationId, releaseData.Releases_Extended.First().Release_Id).ToList();
            var serializer = new JsonSerializer();
            serializer.Serialize(jsonWriter, new ReleaseJsonModel(releaseData.Releases_Extended.First(), releaseDeployables));
            jsonWriter.Flush();
        }

        /// <summary>
        /// Cancels one release, identified either by releaseId or by application plus release
        /// number. Success writes an empty JSON array.
        /// </summary>
        private static async Task CancelReleaseAsync(JsonTextWriter jsonWriter, CancelReleaseInput release)
        {
            int? applicationId = ResolveApplicationId(release.ApplicationId, release.ApplicationName);
            string releaseNumber = release.ReleaseNumber;
            // A positive ReleaseId replaces both the application ID and the release number with
            // those stored on the release.
            if(release.ReleaseId > 0)
            {
                var dbRelease = await DB.Releases_GetReleaseSlimByIdAsync(release.ReleaseId);
                applicationId = dbRelease.Application_Id;
                releaseNumber = dbRelease.Release_Number;
            }

            // Cancelling is checked against the CreateRelease privilege, the same one used for
            // creating releases.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.CreateRelease, null, applicationId, null, null);

            if (applicationId == null)
                throw new HttpException(400, "An applicationName, applicationId, or releaseId is required.");
            if (string.IsNullOrWhiteSpace(releaseNumber))
                throw new HttpException(400, "A releaseNumber or releaseId is required");

            try
            {
                // Any database error while cancelling is turned into a 400 that carries its
                // message.
                await DB.Releases_CancelReleaseAsync(applicationId.Value, releaseNumber, release.Reason);
            }
            catch (Exception ex)
            {
                throw new HttpException(400, ex.Message);
            }
            jsonWriter.WriteStartArray();
            jsonWriter.WriteEndArray();
            jsonWriter.Flush();
        }
        /// <summary>
        /// Mirror image of CancelReleaseAsync that restores a cancelled release. It takes no reason
        /// and, on success, also writes an empty array.
        /// </summary>
        private static async Task RestoreReleaseAsync(JsonTextWriter jsonWriter, RestoreReleaseInput release)
        {
            int? applicationId = ResolveApplicationId(release.ApplicationId, release.ApplicationName);
            string releaseNumber = release.ReleaseNumber;
            if (release.ReleaseId > 0)
            {
                var dbRelease = await DB.Releases_GetReleaseSlimByIdAsync(release.ReleaseId);
                applicationId = dbRelease.Application_Id;
                releaseNumber = dbRelease.Release_Number;
            }

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.CreateRelease, null, applicationId, null, null);

            if (applicationId == null)
                throw new HttpException(400, "An applicationName, applicationId, or releaseId is required.");
            if (string.IsNullOrWhiteSpace(releaseNumber))
                throw new HttpException(400, "A releaseNumber or releaseId is required");

            try
            {
                await DB.Releases_UnCancelReleaseAsync(applicationId.Value, releaseNumber);
            }
            catch (Exception ex)
            {
                throw new HttpException(400, ex.Message);
            }
            jsonWriter.WriteStartArray();
            jsonWriter.WriteEndArray();
            jsonWriter.Flush();
        }

        /// <summary>
        /// Creates a build for a release and writes it as one JSON object. The release number may
        /// still be null here; it is passed on to BuildModel.CreateBuildAsync without a check.
        /// </summary>
        private static async Task CreateBuildAsync(JsonTextWriter jsonWriter, BuildJsonModel build)
        {
            int? applicationId = ResolveApplicationId(build.ApplicationId, build.ApplicationName);

            string releaseNumber = build.ReleaseNumber;
            if (build.ReleaseId > 0)
            {
                var dbRelease = await DB.Releases_GetReleaseSlimByIdAsync(build.ReleaseId);
                applicationId = dbRelease.Application_Id;
                releaseNumber = dbRelease.Release_Number;
            }

            // Build creation requires ManageBuilds, unlike the release actions, which use
            // ManageReleases or CreateRelease.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageBuilds, null, applicationId, null, null);

            if (applicationId == null)
                throw new HttpException(400, "An applicationName, applicationId, or releaseId is required.");

            BuildModel buildModel;
            try
            {
                buildModel = await BuildModel.CreateBuildAsync(applicationId, releaseNumber, build.Number, build.PipelineName, build.Variables);
            }
            catch (Exception ex)
            {
                throw new HttpException(400, ex.Message);
            }

            var serializer = new JsonSerializer();
            serializer.Serialize(jsonWriter, new BuildJsonModel(buildModel.Build));
            jsonWriter.Flush();
        }
        /// <summary>
        /// Promotes a build to a target pipeline stage when needed and starts a deployment there.
        /// It writes the resulting stage executions as a JSON array, which may be empty.
        /// </summary>
        private static async Task DeployBuildAsync(JsonTextWriter jsonWriter, DeployBuildInput input)
        {
            // ResolveBuild returns null when neither a build ID nor a build number is supplied,
            // which leads to the 400 below.
            var model = ResolveBuild(input.ApplicationId, input.ApplicationName, input.ReleaseId, input.ReleaseNumber, input.BuildId, input.BuildNumber);
            var build = model?.Build;

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.DeployRelease, null, build?.Application_Id, null, null);            
            // A forced deployment needs the lock-override privilege on top of the ordinary deploy
            // privilege.
            if(input.Force)
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.DeployReleaseOverrideLock, null, build?.Application_Id, null, null);
            }

            if (build == null)
                throw new HttpException(400, "Could not determine build ID. A build id or build number, release id/name, application id/name is required.");

            if (build.Pipeline_Name == null)
                throw new HttpException(422, "Build does not have a valid pipeline ID.");

            var pipeline = PipelineCache.GetPipeline(build.Application_Id, build.Pipeline_Name).Pipeline;
            // Rejecting an empty pipeline here guarantees that Stages.First() below always has a
            // stage to return.
            if (pipeline.Stages.Count == 0)
                throw new HttpException(422, "There are no stages in the build's pipeline.");

            // Without a requested stage, the target is the stage after the furthest one reached,
            // or the first stage when TryGetNextStage yields null. For example, in Integration,
            // Testing, Production with furthest stage Testing, the target is Production. The 400
            // below can therefore only fire for a named stage that does not exist.
            var fromStage = pipeline.Stages.TryGetStage(build.Furthest_PipelineStage_Name);
            PipelineStage toStage;
            if (string.IsNullOrEmpty(input.ToStage))
                toStage = pipeline.TryGetNextStage(fromStage) ?? pipeline.Stages.First();
            else
                toStage = pipeline.Stages.TryGetStage(input.ToStage);
            if (toStage == null)
                throw new HttpException(400, "Target pipeline stage \"" + input.ToStage + "\" could not be found.");

            List<PipelineStageDeploymentExecutions_Extended> executions = new List<PipelineStageDeploymentExecutions_Extended>();
            try
            {
                var promotions = await DB.Builds_GetPromotionsAsync(build.Application_Id, build.Release_Number, build.Build_Number).ConfigureAwait(false);
                // An existing promotion to the target stage, matched by name ignoring case, is
                // reused; only when there is none is the build promoted, passing Force along.
                var existingPromotionForStage = promotions.Where(p => string.Equals(p.PipelineStage_Name, toStage.Name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                int promotionId;

                if (existingPromotionForStage != null)
                    promotionId = existingPromotionForStage.Promotion_Id;
                else
                    promotionId = await model.PromoteBuildAsync(toStage.Name, null, input.Force);

                // Keeps only the stage executions belonging to the deployment just started.
                var stageExecutionId = await model.DeployBuildAsync(promotionId, input.Variables, input.StartTime);
                executions.AddRange(model.StageExecutions.Where(te => te.Execution_Id == stageExecutionId));
            }
            catch (Exception ex)
            {
                // Errors during promotion or deployment alike become a 400 carrying the exception
                // message.
                throw new HttpException(400, ex.Message);
            }

            var serializer = new JsonSerializer();

            jsonWriter.WriteStartArray();
            foreach (var exec in executions)
            {
                serializer.Serialize(jsonWriter, new DeploymentJsonModel(exec));
            }
            jsonWriter.WriteEndArray();
            jsonWriter.Flush();
        }
        /// <summary>
        /// Marks one resolved build as rejected, after a RejectBuild privilege check, and answers
        /// with an empty JSON array.
        /// </summary>
        private static async Task RejectBuildAsync(JsonTextWriter jsonWriter, RejectBuildInput input)
        {
            var build = ResolveBuild(input.ApplicationId, input.ApplicationName, input.ReleaseId, input.ReleaseNumber, input.BuildId, input.BuildNumber)?.Build;

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.RejectBuild, null, build?.Application_Id, null, null);

            if (build == null)
                throw new HttpException(400, "Could not determine build ID. A build id or build number, release id/name, application id/name is required.");

            await DB.Builds_RejectBuildAsync(build.Build_Id);

            jsonWriter.WriteStartArray();
            jsonWriter.WriteEndArray();
            jsonWriter.Flush();
        }

        /// <summary>
        /// A positive ID is returned as is. A null or non-positive ID falls back to looking the
        /// name up in ApplicationCache. An empty or unknown name yields null rather than an error,
        /// for example (0, "") gives null and (7, "x") gives 7. Callers then either reject a null
        /// ID with a 400 or pass it on as null.
        /// </summary>
        private static int? ResolveApplicationId(int? applicationId, string applicationName)
        {
            if (applicationId > 0)
                return applicationId;

            if (string.IsNullOrEmpty(applicationName))
                return null;

            var application = ApplicationCache.GetApplication(applicationName);
            if (application == null)
                return null;

            return application.Application_Id;
        }
        /// <summary>
        /// A non-null buildId, whatever its value, is used directly and every other argument is
        /// ignored. Otherwise a build number is required, and the build is looked up by
        /// application, release number and build number.
        /// </summary>
        private static BuildModel ResolveBuild(int? applicationId, string applicationName, int? releaseId, string releaseNumber, int? buildId, string buildNumber)
        {
            if (buildId != null)
                return new BuildModel(buildId.GetValueOrDefault());

            if (string.IsNullOrEmpty(buildNumber))
                return null;

            var resolvedReleaseNumber = releaseNumber;
            // A non-null releaseId replaces the given release number with the one stored on that
            // release.
            if (releaseId != null)
            {
                resolvedReleaseNumber = DB.Releases_GetReleaseSlimById(releaseId).Release_Number;
            }

            var resolvedAppId = ResolveApplicationId(applicationId, applicationName);

            var build = DB.Builds_GetBuildSlim(resolvedAppId, resolvedReleaseNumber, buildNumber);

            return new BuildModel(build);
        }

        /// <summary>
        /// Throws 405 unless the request's HTTP method, compared ignoring case, is one of the
        /// listed methods.
        /// </summary>
        private static void EnsureMethod(HttpContext context, params string[] methods)
        {
            if (!methods.Contains(context.Request.HttpMethod, StringComparer.OrdinalIgnoreCase))
                throw new HttpException(405, "Method not supported.");
        }
    }
}
