using System.Linq;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    /// <summary>
    /// Needs the Configure task rather than a build task, and has no application shim, so it is
    /// checked without application scoping.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/builds/edit-status")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Configure)]
    internal sealed class EditBuildStatusPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public int BuildId { get; set; }

        public static string BuildUrl(int buildId)
        {
            return HttpArgumentProvider.BuildUrl<EditBuildStatusPage>(
                Arg(nameof(BuildId), buildId)
            );
        }

        protected override void CreateChildControls()
        {
            var model = new BuildModel(this.BuildId);
            var build = model.Build;
            this.Title = "Edit Build " + build.Build_Number + " Status";

            var buildDetails = new StyledTable(
                new StyledTableRow("Release:", build.Release_Name ?? "none"),
                new StyledTableRow("Build:", build.Build_Number),
                new StyledTableRow("Current status:", BuildStatus.GetName(build.BuildStatus_Name))
            );

            // The current status is left out, so a save always requests a different status.
            var ddlStatus = new SelectList(
                from v in BuildStatus.GetValues()
                where v != build.BuildStatus_Name
                select new SelectListItem(BuildStatus.GetName(v), v)
            );

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Set Status",
                Click = delegate ()
                {
                    using (var db = new Privobex.BuildMaster.Data.DB.Context())
                    {
                        try
                        {
                            db.BeginTransaction();

                            // Marking a build deployed while its release is active must keep the
                            // release consistent, so the release is changed together with the
                            // build.
                            if (ddlStatus.SelectedValue == "Deployed" && build.ReleaseStatus_Name == "Active")
                            {
                                // If the release is active and we're marking a build as deployed, then we should run deploy release unless they have Post-Deployment Options "Mark build, but do not archive/close release"
                                if (model.Pipeline.PostDeploymentOptions.DeployRelease && build.BuildStatus_Name == "Active")
                                {
                                    // This is the same deploy call that DeployBuildPage makes,
                                    // used when the pipeline deploys releases and the build is
                                    // currently active.
                                    db.Builds_DeployBuild(build.Build_Id);
                                }
                                else
                                {
                                    // if we don't want to deploy a release, mark them both deployed (and there is no standard ended_date because the this is an abnomal flow)
                                    db.AdminEdit_UpdateReleaseStatus(build.Application_Id, build.Release_Number, "Deployed");
                                    // The release is updated before the build, in one transaction,
                                    // so both change or neither does.
                                    db.AdminEdit_UpdateBuildStatus(build.Build_Id, "Deployed");
                                }
                            }
                            else if (ddlStatus.SelectedValue == "Active" && build.ReleaseStatus_Name != "Active")
                            {
                                // if we're marking an deployed build or template that's not archived back to active, it would be a more straight-forward process to re-activate the release
                                db.AdminEdit_UpdateReleaseStatus(build.Application_Id, build.Release_Number, "Active");
                                // The release is reactivated first so the active build does not
                                // end up on an inactive release.
                                db.AdminEdit_UpdateBuildStatus(build.Build_Id, "Active");
                            }
                            else
                            {
                                // without other considerations, we should just mark the build as the status directly
                                db.AdminEdit_UpdateBuildStatus(build.Build_Id, ddlStatus.SelectedValue);
                            }

                            // All status writes commit together; any exception rolls them all back
                            // and is rethrown, so the modal stays open.
                            db.CommitTransaction();
                        }
                        catch
                        {
                            db.RollbackTransaction();
                            throw;
                        }

                        this.CloseModalWindow(true);
                    }
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    "Changing a build's status may have unintentional effects, such as having multiple builds being deployed, ",
                    "active builds on a canceled release, etc. "
                ),
                new TitledContainer("Build Details", buildDetails),
                new SlimFormField("New status:", ddlStatus),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
