/*
 * Resolves the application by name, turns the ReleaseNumber argument into a list of release
 * numbers, and creates one build per number through BuildModel.CreateBuildAsync with the same
 * variables. Problems are logged as errors and the method returns or moves on instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations
{
    /// <summary>
    /// BuildMaster::Create-Build(Application: "name", ReleaseNumber: "1.2" or "all", Variables: %(...)):
    /// creates a build of the application in the release of that number, or in each of its active
    /// releases for "all", with the variables as build variables; what a build trigger runs when its
    /// hook names no script.
    /// </summary>
    [ScriptAlias("Create-Build")]
    [ScriptNamespace("BuildMaster")]
    [DisplayName("Create Build")]
    [Description("Creates a build of an application in a release, or in each active release.")]
    public sealed class CreateBuildOperation : Operation
    {
        public override async Task ExecuteAsync(OperationExecutionContext context)
        {
            var applicationName = context.GetArgument("Application");
            // All applications are loaded and matched without case; an unknown name logs an error
            // and nothing is created.
            var application = DB.Applications_GetApplications().FirstOrDefault(a => string.Equals(a.Application_Name, applicationName, StringComparison.OrdinalIgnoreCase));
            if (application == null)
            {
                context.Log.LogError($"Create-Build: application \"{applicationName}\" was not found.");
                return;
            }

            var releaseNumber = context.GetArgument("ReleaseNumber");
            // A missing or empty number, or "all" in any case, selects the application's active
            // releases; any other value is used as given. So "ALL" with releases 1.1 and 1.2
            // active creates two builds.
            var releaseNumbers = string.IsNullOrEmpty(releaseNumber) || string.Equals(releaseNumber, "all", StringComparison.OrdinalIgnoreCase)
                ? (await DB.Releases_GetReleasesAsync(application.Application_Id, Data.Domains.ReleaseStatus.Active).ConfigureAwait(false)).Select(r => r.Release_Number).ToList()
                : new[] { releaseNumber }.ToList();
            if (releaseNumbers.Count == 0)
            {
                context.Log.LogError($"Create-Build: {application.Application_Name} has no active release.");
                return;
            }

            // A missing Variables argument passes null; when present, each value is turned into a
            // string.
            var variables = context.Arguments.TryGetValue("Variables", out var map) ? map.AsDictionary()?.ToDictionary(v => v.Key, v => v.Value.AsString()) : null;
            foreach (var number in releaseNumbers)
            {
                // A failure for one release is logged and the loop goes on to the next; exceptions
                // of other types escape.
                try
                {
                    var build = await BuildModel.CreateBuildAsync(application.Application_Id, number, null, null, variables).ConfigureAwait(false);
                    context.Log.LogInformation($"Created build {build.Build.Build_Number} of {application.Application_Name} {number}.");
                }
                catch (InvalidOperationException ex)
                {
                    context.Log.LogError("Create-Build: " + ex.Message);
                }
            }
        }
    }
}
