/*
 * Sends a stored build artifact as a zip download once the user is shown to have view-builds
 * rights for the application named in the query string. BuildUrl produces the query string that
 * ProcessRequestAsync reads back. The handler then resolves the build, the artifact and its file
 * in turn, and fails with a different HTTP status at each step.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/artifacts/download")]
    internal sealed class ArtifactDownloadHandler : HttpTaskAsyncHandler
    {
        /// <summary>
        /// A null releaseNumber is sent as an empty value, which the handler turns back into null
        /// through AH.NullIf; a null applicationId formats as an empty string.
        /// </summary>
        public static string BuildUrl(int? applicationId, string releaseNumber, string buildNumber, string artifactName)
        {
            return string.Format("/artifacts/download?applicationId={0}&releaseNumber={1}&buildNumber={2}&artifactName={3}",
                applicationId,
                Uri.EscapeDataString(releaseNumber ?? string.Empty),
                Uri.EscapeDataString(buildNumber),
                Uri.EscapeDataString(artifactName));
        }

        public override async Task ProcessRequestAsync(HttpContext context)
        {
            var applicationId = AH.ParseInt(context.Request.QueryString["applicationId"]);
            // The privilege check runs before the other parameters are validated and before any
            // lookup is made.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ViewBuilds, applicationId: applicationId);

            string releaseNumber = context.Request.QueryString["releaseNumber"];
            string buildNumber = context.Request.QueryString["buildNumber"];

            if (string.IsNullOrEmpty(buildNumber))
                throw new HttpException(400, "buildNumber is required.");

            string artifactName = context.Request.QueryString["artifactName"];
            if (string.IsNullOrEmpty(artifactName))
                throw new HttpException(400, "artifactName is required.");

            var build = await DB.Builds_GetBuildSlimAsync(applicationId, AH.NullIf(releaseNumber, string.Empty), buildNumber);
            if (build == null)
                throw new HttpException(404, "Build not found.");

            var artifact = await Artifact.GetArtifactAsync(build.Build_Id, artifactName);
            if (artifact == null)
                throw new HttpException(404, "Artifact not found.");

            // 410 Gone marks an artifact whose record still exists but whose file is missing, as
            // distinct from the 404 cases above.
            if (!await artifact.FileExistsAsync())
                throw new HttpException(410, "Artifact file has been deleted.");

            using (var sourceStream = await artifact.OpenAsync())
            {
                // The download name is the last part of the artifact's relative path and the
                // content type is always application/zip; the using block closes the source stream
                // once transmission ends.
                await context.Response.TransmitStreamAsync(sourceStream, PathEx.GetFileName(artifact.RelativePath), "application/zip");
            }
        }
    }
}
