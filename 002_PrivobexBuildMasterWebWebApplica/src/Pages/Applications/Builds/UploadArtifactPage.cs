/*
 * Serves a modal form that attaches an uploaded zip file to one build as a named artifact,
 * optionally tied to one of the build's deployables. The build row is loaded lazily from the
 * BuildId query argument, and the same row feeds both the application id exposed through the
 * security shim and the form built in CreateChildControls. On postback the upload handler checks
 * the file, opens an artifact stream with Artifact.CreateArtifactAsync, copies the upload into it
 * and closes the modal. Any failure appears in an error box that starts hidden.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Builds
{
    [ModalPage]
    [CanonicalUrl("/builds/upload-build-artifact")]
    [PageTitle("Upload Artifact")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageArtifacts)]
    internal sealed class UploadArtifactPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Lazy evaluates the query at most once per page instance, on first use, whether that use
        /// comes from the security shim or from control creation.
        /// </summary>
        private readonly Lazy<Builds_Slim> getBuild;

        public UploadArtifactPage()
        {
            // The lambda captures this, so BuildId is read when Value is first accessed, not when
            // the constructor runs.
            this.getBuild = new Lazy<Builds_Slim>(() => DB.Builds_GetBuildSlimById(this.BuildId));
        }

        /// <summary>
        /// Null when no build row comes back or the build has no application; the null-conditional
        /// keeps a missing build from throwing here.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getBuild.Value?.Application_Id;

        [QueryStringArgument]
        public int BuildId { get; set; }

        public static string BuildUrl(int buildId) => HttpArgumentProvider.BuildUrl<UploadArtifactPage>(Arg(nameof(BuildId), buildId));

        protected override void CreateChildControls()
        {
            var build = this.getBuild.Value;

            var txtName = new AhTextInput
            {
                Required = true,
            };

            // The first item has an empty value and stands for no deployable; that value is what
            // reaches AH.ParseInt if it stays selected.
            var ddlDeployable = new SelectList(
                new SelectListItem("Do not associate with a deployable", string.Empty)
            );
            // A build with no application gets only the placeholder item.
            if (build.Application_Id.HasValue)
            {
                ddlDeployable.Items.AddRange(
                    from d in DB.Applications_GetDeployables(build.Application_Id)
                    orderby d.Deployable_Name
                    select new SelectListItem(d.Deployable_Name, d.Deployable_Id.ToString())
                );
            }
            // True only when at least one deployable was added beyond the placeholder: 3
            // deployables give 4 items and a visible field, while none gives 1 item and a hidden
            // field.
            var deployableListVisible = ddlDeployable.Items.Count > 1;

            var ctlArtifact = new AhFileUpload();
            var btnUpload = new PostBackButtonLink
            {
                InnerText = "Upload Artifact"
            };
            var ctlError = new InfoBox
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            // Each failed check appends a paragraph to ctlError, shows it and returns before
            // CloseModalWindow, so the modal stays open with the message.
            btnUpload.ClickAsync = async() =>
            {
                if (string.IsNullOrEmpty(ctlArtifact.FileName))
                {
                    ctlError.Controls.Add(new P("No file was uploaded."));
                    ctlError.Visible = true;
                    return;
                }
                // Only the extension of the file name is checked, ignoring case, so "Build.ZIP"
                // passes and "build.tar.gz" is rejected; the content is not inspected here.
                if (!ctlArtifact.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    ctlError.Controls.Add(new P("File is not a zip archive."));
                    ctlError.Visible = true;
                    return;
                }
                else
                {
                    try
                    {
                        var context = new SimpleBuildMasterContext(applicationId: build.Application_Id, deployableId: AH.ParseInt(ddlDeployable.SelectedValue), buildId: build.Build_Id, releaseId: build.Release_Id);
                        // The uploaded length is passed when the artifact is created, and the
                        // using block disposes the returned stream after the copy completes.
                        using (var fileStream = await Artifact.CreateArtifactAsync(context, txtName.Value.Trim(), ctlArtifact.UploadedFile.Length, userUploaded: true))
                        {
                            await ctlArtifact.UploadedFile.CopyToAsync(fileStream);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception message is added to the error text, and the return keeps
                        // the modal open.
                        ctlError.Controls.Add(new P("There was an error uploading the file: " + ex.Message));
                        ctlError.Visible = true;
                        return;
                    }
                }

                this.CloseModalWindow();
            };

            // Controls render in this order, so errors appear above the form; the deployable field
            // is hidden when there is nothing to choose.
            this.MainContent.Add(
                ctlError,
                new SlimFormField("Deployable:", ddlDeployable) { Visible = deployableListVisible },
                new SlimFormField("Artifact name:", txtName),
                new SlimFormField("File to upload:", ctlArtifact),
                new ActionButtonContainer(btnUpload, new CloseModalButtonLink())
            );
        }
    }
}
