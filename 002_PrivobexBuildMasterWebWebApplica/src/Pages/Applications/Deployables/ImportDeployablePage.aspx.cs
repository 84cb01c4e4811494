/*
 * Provides a modal that imports a deployable from another application into the current one. The
 * dropdown lists the deployables of every other application, sorted by application name and then
 * by deployable name. On save the selected value is parsed as a deployable ID and recorded as an
 * import for this application, and the modal then closes.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables
{
    [ModalPage]
    [PageTitle("Import Deployable")]
    [ApplicationCanonicalUrl("/deployables/import")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplicationDeployables)]
    internal sealed class ImportDeployablePage : ApplicationSimplePageBase
    {
        public static string BuildUrl(int applicationId)
        {
            return BuildBaseUrl<ImportDeployablePage>(applicationId);
        }

        protected override void CreateChildControls()
        {
            var ddlDeployables = new SelectList(
                from d in DB.Applications_GetDeployables().Where(d => d.Application_Id != this.ApplicationId).OrderBy(d => d.Application_Name).ThenBy(d=>d.Deployable_Name)
                select new SelectListItem(d.Deployable_Name + " (from " + d.Application_Name + ")", d.Deployable_Id.ToString(), false, d.Application_Name)
            );

            var btnSaveApplication = new PostBackButtonLink
            (
                "Import Deployable",
                () =>
                {
                    // An empty or non-numeric selection makes the handler return early, so nothing
                    // is saved and the modal stays open.
                    var selection = AH.ParseInt(ddlDeployables.SelectedValue);
                    if(!selection.HasValue)
                        return;

                    // Records the import link between the chosen deployable and this application;
                    // the source deployable itself is not copied.
                    DB.Applications_AddImportedDeployable(selection, this.ApplicationId);

                    this.CloseModalWindow(true);
                }
            );

            this.MainContent.Add
            (
                new SlimFormField("Deployable to import:", ddlDeployables),
                new ActionButtonContainer(btnSaveApplication, new CloseModalButtonLink())
            );
        }
    }
}
