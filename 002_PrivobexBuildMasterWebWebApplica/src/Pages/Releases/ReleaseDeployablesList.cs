/*
 * Renders a Knockout container whose client-side model fetches a release's deployables from an
 * AJAX data URL. InitializeAsync passes that URL together with the page's settings as input
 * arguments. GetReleaseDeployables answers the fetch with a manage URL, shown only to editors, and
 * the release's deployables in sorted order.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    internal sealed class ReleaseDeployablesList : Div
    {
        /// <summary>
        /// The element renders without a required id.
        /// </summary>
        public ReleaseDeployablesList() => this.IsIdRequired = false;
        public int ApplicationId { get; set; }
        public string ReleaseNumber { get; set; }
        /// <summary>
        /// Only this control's ID is passed to the client; when no control is set, a null ID is
        /// passed.
        /// </summary>
        public Element ReleaseNumberControl { get; set; }
        public bool ShowManageLink { get; set; }
        public string ReturnUrl { get; set; }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // Runs after base initialization, so the container is added once the div itself is set
            // up.
            this.Controls.Add(
                new KnockoutContainer(this.GetType())
                {
                    GetInputArguments = c => new
                    {
                        GetDataUrl = DynamicHttpHandling.GetJavascriptDataUrl(new System.Func<int, string, string, object>(GetReleaseDeployables)),
                        AppId = this.ApplicationId,
                        ReleaseNumber = this.ReleaseNumber,
                        ReleaseNumberControlId = this.ReleaseNumberControl?.ID,
                        ShowManageLink = this.ShowManageLink,
                        ReturnUrl = this.ReturnUrl
                    }
                }
            );
        }

        [AjaxMethod]
        private static object GetReleaseDeployables(int applicationId, string releaseNumber, string returnUrl = null)
        {
            // The release lookup happens before the privilege check on ReleasesManage_Deployables.
            var release = Releases_GetReleaseSlim(applicationId, releaseNumber);

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ReleasesManage_Deployables, applicationId: applicationId);
            // Users who cannot edit releases in this application get a null manage URL.
            string manageUrl = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ReleasesManage_Edit, applicationId: applicationId) ? EditReleaseDeployablesPage.BuildUrl(release.Release_Id, returnUrl) : null;

            // The application's deployables are filtered to this release number
            // case-insensitively, then sorted by deployable name and referenced application name.
            return new
            {
                ManageUrl = manageUrl,
                Deployables = Releases_GetReleaseDeployables(applicationId).Where(d => string.Equals(d.Release_Number, releaseNumber, System.StringComparison.OrdinalIgnoreCase)).OrderBy(d => d.Deployable_Name).ThenBy(d => d.Referenced_Application_Name).Select(d => new
                {
                    Name = d.Deployable_Name,
                    InclusionType = d.InclusionType_Code,
                    RefApp = d.Referenced_Application_Name,
                    RefRelease = d.Referenced_Release_Name
                })
            };
        }
    }
}
