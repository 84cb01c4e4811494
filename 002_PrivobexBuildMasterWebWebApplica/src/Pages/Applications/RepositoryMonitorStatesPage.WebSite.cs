/*
 * Shows every branch state of one repository monitor in a modal, given its id in the query string.
 * The monitor is loaded once through a Lazy that ValidatePrivileges and CreateChildControls share.
 * If no row is found, the modal just closes. Monitors tied to no application or group require
 * SecureResources_Application; others require ManageAutomaticTriggers in their scope.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
    [CanonicalUrl("/repository-monitors/states")]
    internal sealed class RepositoryMonitorStatesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Deferred so the query runs after RepositoryMonitorId is bound, and only once for both
        /// validation and rendering.
        /// </summary>
        private readonly Lazy<RepositoryMonitors_GetRepositoryMonitor> getMonitor;

        public RepositoryMonitorStatesPage()
        {
            // The lambda reads RepositoryMonitorId at first use, not at construction when the
            // property is still unset.
            this.getMonitor = new Lazy<RepositoryMonitors_GetRepositoryMonitor>(() => DB.RepositoryMonitors_GetRepositoryMonitor(this.RepositoryMonitorId));
        }

        [QueryStringArgument]
        public int RepositoryMonitorId { get; set; }

        public static string BuildUrl(int repositoryMonitorId)
        {
            return HttpArgumentProvider.BuildUrl<RepositoryMonitorStatesPage>(
                Arg("RepositoryMonitorId", repositoryMonitorId)
            );
        }

        protected override void CreateChildControls()
        {
            var monitor = this.getMonitor.Value;
            var m = monitor.RepositoryMonitors_Extended.FirstOrDefault();
            // An unknown id closes the modal instead of rendering an empty page.
            if (m == null)
            {
                this.CloseModalWindow();
                return;
            }

            this.Title = m.RepositoryMonitor_Name + " Repository Monitor Branches";

            // A null count makes BranchSummary list all branches with no "view all" link. First
            // cannot throw here because m was just found.
            this.MainContent.Add(
                new BranchSummary(monitor.RepositoryMonitors_Extended.First(), monitor.RepositoryMonitorStates, null)
                {
                    ShowHeader = true
                },
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // The ?. chain turns a missing monitor into null ids, which fall into the first branch
            // below.
            var m = this.getMonitor.Value?.RepositoryMonitors_Extended.FirstOrDefault();
            var appId = m?.Application_Id;
            var appGroupId = m?.ApplicationGroup_Id;
            // Both ids are null either when no monitor exists or when it is tied to no application
            // or group; either case requires SecureResources_Application.
            if (appId == null && appGroupId == null)
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.SecureResources_Application);
            else
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageAutomaticTriggers, appGroupId, appId);
        }
    }
}
