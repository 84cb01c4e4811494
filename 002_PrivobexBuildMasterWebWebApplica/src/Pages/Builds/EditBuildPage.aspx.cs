/*
 * Modal form for changing a build's number, release and pipeline. The build row is loaded lazily
 * once and serves both the application-scoped security check and the form's initial values. Before
 * the controls are built, the release list and pipeline list are read for the build's application.
 * Saving rereads the build inside a transaction, maps the picked release number back to its id,
 * and writes all three fields in one update call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Tables = Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [CanonicalUrl("/builds/edit")]
    [PageTitle("Edit Build Properties")]
    [SecuredTaskRequired(BuildMasterSecuredTask.EditBuild)]
    internal sealed class EditBuildPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        private readonly Lazy<Tables.Builds_Extended> getBuild;
        public EditBuildPage()
        {
            // Deferred so BuildId is read after query-string binding; the security shim and the
            // form share this single load.
            this.getBuild = new Lazy<Tables.Builds_Extended>(() => DB.Builds_GetBuildById(this.BuildId));
        }

        [QueryStringArgument]
        public int BuildId { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.getBuild.Value?.Application_Id;

        public static string BuildUrl(int buildId)
        {
            return HttpArgumentProvider.BuildUrl<EditBuildPage>(
                Arg(nameof(BuildId), buildId)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            var build = this.getBuild.Value;

            // Required and the 10-character limit apply to the input; the value is trimmed only
            // when saving.
            var txtBuildNumber = new AhTextInput
            {
                Value = build.Build_Number,
                MaxLength = 10,
                Required = true
            };

            // Declared outside the using block so the Save handler's closure can reuse the loaded
            // releases to map a selection back to an id.
            IEnumerable<IReleaseData> releases;
            IEnumerable<PipelineLoadResults> pipelines;
            using (var db = new DB.Context())
            {
                // A build without an application gets an empty release list.
                releases = build.Application_Id != null
                    ? await db.Releases_GetReleasesSlimAsync(build.Application_Id.Value)
                    : Enumerable.Empty<IReleaseData>();

                // The nullable application id is passed straight through; the pipelines are sorted
                // by name for the picker.
                pipelines = PipelineCache.GetApplicationPipelines(build.Application_Id, false, false).OrderBy(p => p.Name);
            }

            // A build with no release passes an empty string as the selected number.
            var ddlRelease = new ReleasePicker(releases)
            {
                ShowNoReleaseOption = true,
                SelectedReleaseNumber = build.Release_Number ?? string.Empty
            };

            // The id built from application and pipeline name is handed to the picker as its
            // current selection.
            var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, build.Application_Id, build.Pipeline_Name);
            var ddlPipeline = new PipelinePicker(build.Application_Id, pipelineId);

            this.MainContent.Add(
                InfoBox.Warning("Editing these properties may yield unintended consequences, such as having build numbers out of order or deployments to stages in a different pipeline/release."),
                new SlimFormField("Build number:", txtBuildNumber),
                new SlimFormField("Release:", ddlRelease),
                new SlimFormField("Pipeline:", ddlPipeline),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink
                        {
                            InnerText = "Set Build Status",
                            Href = EditBuildStatusPage.BuildUrl(this.BuildId),
                            Class = "button solid grey"
                        }
                    ),
                    new PostBackButtonLink
                    {
                        InnerText = "Save",
                        ClickAsync = async () =>
                        {
                            using (var db = new Privobex.BuildMaster.Data.DB.Context())
                            {
                                db.BeginTransaction();

                                // Reread inside the transaction; only its Build_Id is used in the
                                // update.
                                var oldBuild = await db.Builds_GetBuildSlimByIdAsync(this.BuildId);
                                int? releaseId = null;
                                // Matched case-insensitively against the releases loaded when the
                                // page was built, e.g. a picked "1.2" matches a release numbered
                                // "1.2" and yields its Release_Id; an empty selection or no match
                                // leaves releaseId null.
                                if (!string.IsNullOrEmpty(ddlRelease.SelectedValue))
                                    releaseId = releases.FirstOrDefault(r => string.Equals(r.Release_Number, ddlRelease.SelectedValue, StringComparison.OrdinalIgnoreCase))?.Release_Id;

                                // The pipeline name is sent only when no release id was resolved;
                                // with a release, the pipeline argument is null.
                                await db.Builds_UpdateBuildAsync(oldBuild.Build_Id, txtBuildNumber.Value.Trim(), releaseId, releaseId != null ? null : ddlPipeline.SelectedValue);
                                db.CommitTransaction();
                            }

                            // Reached only after the commit, so the modal closes once the update
                            // has been written.
                            this.CloseModalWindow();
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
