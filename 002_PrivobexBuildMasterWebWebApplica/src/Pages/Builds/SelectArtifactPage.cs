/*
 * Presents a modal pick list of ways to add an artifact to a build: uploading a zip file,
 * attaching a package or attaching a container. The effective storage mode is the application's
 * own setting when it has one, and the global artifact mode otherwise. When that mode is Disabled,
 * a warning appears above the list and the upload choice is hidden, while the package and
 * container choices stay visible. The build row is loaded lazily, once, and shared with the
 * security property.
 */
using System;
using System.Web;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [CanonicalUrl("/builds/select-artifact")]
    [PageTitle("Select Artifact Type")]
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.BrowseBuild)]
    internal sealed class SelectArtifactPage : BuildMasterSimplePage, ISecuredByApplication
    {
        private readonly Lazy<Builds_Extended> build;

        public static string BuildUrl(int buildId) => HttpArgumentProvider.BuildUrl<SelectArtifactPage>(SimplePageBase.Arg(nameof(BuildId), buildId));

        [QueryStringArgument]
        public int BuildId { get; set; }
        ApplicationId ISecuredByApplication.ApplicationId => (ApplicationId)this.build.Value?.Application_Id;

        public SelectArtifactPage()
        {
            // Deferred so that BuildId, which is bound from the query string after construction,
            // is the id actually looked up.
            this.build = new Lazy<Builds_Extended>(() => DB.Builds_GetBuildById(this.BuildId));
        }

        protected override void CreateChildControls()
        {
            var build = this.build.Value;

            // Falls back to a default configuration when none can be created for the application,
            // so the null-coalescing on ArtifactStorageMode below still has an object to read.
            var config = ApplicationConfiguration.TryCreate((ApplicationId)build.Application_Id) ?? new ApplicationConfiguration();

            if ((config.ArtifactStorageMode ?? BuildMasterConfig.Artifacts.Mode) == ArtifactStorageMode.Disabled)
            {
                this.MainContent.Add(InfoBox.Warning("Artifacts have been disabled, so you can't upload an artifact."));
            }

            this.MainContent.Add(
                new PickList(
                    new PickListItem(Applications.Builds.UploadArtifactPage.BuildUrl(this.BuildId), "Upload Artifact", "Upload a build artifact as a zip file.")
                    {
                        Visible = (config.ArtifactStorageMode ?? BuildMasterConfig.Artifacts.Mode) != ArtifactStorageMode.Disabled

                    },
                    new PickListItem(AddPackagePage.BuildUrl(this.BuildId), "Attach Package", "Associates a package from an external package source to this build."),
                    new PickListItem(AddContainerPage.BuildUrl(this.BuildId), "Attach Container", "Associates a container from an external package source to this build.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
