/*
 * Shows a modal page with details for one build artifact, chosen by build id and artifact name
 * from the query string. It loads the build once, and that build supplies both the application id
 * for the security check and the data for rendering. It looks up the artifact and checks whether
 * its file can be reached. It then renders a table of metadata and action buttons, followed by a
 * file-tree browser. Two nested controls write inline scripts that start client-side widgets,
 * using the artifact's application, release, build and name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.PrivobexLib.Util;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications
{
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.Artifacts_Browse)]
    [CanonicalUrl("/administration/artifacts/artifact")]
    internal sealed class ArtifactDetailsPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        private readonly Lazy<Builds_Slim> getBuild;
        public ArtifactDetailsPage()
        {
            // The lambda reads BuildId only when Value is first accessed, so the query-string
            // binding must happen before that. The one database query is then shared by the
            // ApplicationId shim and by rendering.
            this.getBuild = new Lazy<Builds_Slim>(() => DB.Builds_GetBuildSlimById(this.BuildId));
        }

        [QueryStringArgument]
        public int BuildId { get; set; }

        [QueryStringArgument]
        public string ArtifactName { get; set; }

        /// <summary>
        /// Gives the security layer the build's application id, or null when no build matches
        /// BuildId.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getBuild.Value?.Application_Id;

        public static string BuildUrl(int buildId, string artifactName)
        {
            return HttpArgumentProvider.BuildUrl<ArtifactDetailsPage>(
                Arg(nameof(BuildId), buildId),
                Arg(nameof(ArtifactName), artifactName)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            // Both the title and the name row use the raw query-string name, even if the artifact
            // is not found.
            this.Title = this.ArtifactName + " Artifact Details";

            var build = this.getBuild.Value;
            // When no application configuration exists, an empty one is used so the fallback below
            // applies.
            var appConfig = ApplicationConfiguration.TryCreate(build.Application_Id) ?? new ApplicationConfiguration();
            // An application-level mode wins; a null mode falls back to the system-wide artifact
            // mode. Disabled only adds a warning, and the details are still shown.
            var setting = appConfig.ArtifactStorageMode.GetValueOrDefault(BuildMasterConfig.Artifacts.Mode);
            if (setting == ArtifactStorageMode.Disabled)
            {
                this.MainContent.Add(InfoBox.Warning("Artifacts have been disabled, but this artifact was created prior to that setting."));
            }

            var artifact = await Artifact.GetArtifactAsync(build.Build_Id, this.ArtifactName);
            if (artifact == null)
            {
                // A missing artifact returns HTTP 404 with a warning and a close button, and skips
                // everything below.
                this.Context.Response.StatusCode = 404;
                this.MainContent.Add(
                    InfoBox.Warning("Artifact \"" + this.ArtifactName + "\" was not found."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            var downloadUrl = ArtifactDownloadHandler.BuildUrl(artifact.ApplicationId, artifact.ReleaseNumber, artifact.BuildNumber, artifact.Name);

            bool exists;
            // Any exception from the existence check counts as "not there". This hides the
            // Download and Browse buttons and replaces the size text.
            try { exists = await artifact.FileExistsAsync(); }
            catch { exists = false; }
            string fileSize;
            if (exists)
            {
                var size = await artifact.GetFileSizeAsync();
                // A null size is formatted as zero.
                fileSize = AH.FormatSize(size.GetValueOrDefault());
            }
            else
            {
                fileSize = "Not accessible or deleted";
            }

            MainContent.Add(
                new StyledTable(
                    new StyledTableRow(new B("Name:"), this.ArtifactName),
                    new StyledTableRow(new B("Application:"), artifact.ApplicationName),
                    new StyledTableRow(new B("Build:"), artifact.ReleaseNumber + " Build " + artifact.BuildNumber),
                    new StyledTableRow(new B("Deployable:"), artifact.DeployableName ?? "(none)") { Visible = !string.IsNullOrEmpty(artifact.DeployableName) },
                    new StyledTableRow(new B("Created on:"), WUtil.FormatUtcDateTime(artifact.Created, DateTimeFormat.UserDefined)),
                    new StyledTableRow(new B("Storage location:"), artifact.FullPath),
                    new StyledTableRow(new B("Size:"), fileSize),
                    new StyledTableRow(
                        new B("Actions:"),
                        new ActionButtonContainer(
                            new ButtonLink(downloadUrl, "Download") { Visible = exists },
                            new ArtifactFileBrowserButton {
                                ApplicationId = artifact.ApplicationId,
                                ReleaseNumber = artifact.ReleaseNumber,
                                BuildNumber = artifact.BuildNumber,
                                ArtifactName = artifact.Name,
                                Visible = exists
                            },
                            new ButtonLink(PurgeArtifactPage.BuildUrl(artifact.BuildId, artifact.Name), "Purge")
                            {
                                Classes = { "button", "solid", "red" },
                                Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Artifacts_Purge)
                            }
                        )
                    )
                ),
                new ArtifactFiles(artifact, artifact.FullPath) { Class = "artifact-file-tree" },
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// A Browse button that, after its own markup, writes a script passing the artifact's
        /// identifiers and its element id to the client-side initializer.
        /// </summary>
        private sealed class ArtifactFileBrowserButton : ButtonLink, IMandatoryClientIdPolicyContainer
        {
            public ArtifactFileBrowserButton()
            {
                this.InnerText = "Browse";
                this.Class = "button solid grey";
            }

            public int? ApplicationId { get; set; }
            public string ReleaseNumber { get; set; }
            public string BuildNumber { get; set; }
            public string ArtifactName { get; set; }

            /// <summary>
            /// Forces an ID to be emitted, because the script below finds the button by that ID.
            /// </summary>
            bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;
            protected override IEnumerable<ClientResource> GetClientResources()
            {
                yield return ControlResources.ArtifactFileBrowserButton;
            }

            protected override void WriteHtml(SlimHtmlTextWriter writer)
            {
                base.WriteHtml(writer);
                this.PostRender(writer);
            }

            private void PostRender(TextWriter writer)
            {
                writer.Write("<script type=\"text/javascript\">");
                writer.Write("ArtifactFileBrowserButton.Initialize({");
                // A null ApplicationId is formatted as an empty string inside the quotes.
                writer.Write(string.Format("applicationId: '{0}',", this.ApplicationId));
                // Each string value is JavaScript-encoded so quotes or backslashes cannot break
                // the literal. A null release number becomes an empty string.
                writer.Write("releaseNumber: '" + HttpUtility.JavaScriptStringEncode(this.ReleaseNumber ?? string.Empty) + "',");
                writer.Write("buildNumber: '" + HttpUtility.JavaScriptStringEncode(this.BuildNumber) + "',");
                writer.Write("artifactName: '" + HttpUtility.JavaScriptStringEncode(this.ArtifactName) + "',");
                writer.Write("elementId: '" + this.ID + "'");
                writer.Write("});");
                writer.Write("</script>");
            }
        }

        /// <summary>
        /// A div that turns into a client-side artifact file tree, driven by an inline script that
        /// targets its id.
        /// </summary>
        private sealed class ArtifactFiles : Div
        {
            private string pathOnDisk;
            private Artifact artifact;

            public ArtifactFiles(Artifact artifact, string pathOnDisk)
            {
                this.artifact = artifact;

                this.pathOnDisk = pathOnDisk;
                this.IsIdRequired = true;
                // Stays hidden when no file exists at the given path, so no markup or script is
                // written for it.
                if (!File.Exists(pathOnDisk))
                {
                    this.Visible = false;
                }
            }
            protected override IEnumerable<ClientResource> GetClientResources()
            {
                yield return ControlResources.inedobm_filetree;
            }
            protected override void WriteHtml(SlimHtmlTextWriter writer)
            {
                // Checks Visible again because WriteHtml is overridden, so a hidden tree emits
                // nothing.
                if (!this.Visible) return;

                base.WriteHtml(writer);

                this.RenderCommon(writer);
            }

            private void RenderCommon(TextWriter writer)
            {
                writer.Write("<script type=\"text/javascript\">");
                writer.Write("$(function(){");
                writer.Write("$('#{0}').inedobm_artifactfiletreebrowser(", this.ID);
                // The identifiers are written as a JSON object literal, which becomes the plugin's
                // single argument.
                JavaScript.WriteJson(writer, new
                {
                    ApplicationId = this.artifact.ApplicationId,
                    ReleaseNumber = this.artifact.ReleaseNumber,
                    BuildNumber = this.artifact.BuildNumber,
                    ArtifactName = this.artifact.Name
                });
                writer.Write(");});");
                writer.Write("</script>");
            }
        }
    }
}
