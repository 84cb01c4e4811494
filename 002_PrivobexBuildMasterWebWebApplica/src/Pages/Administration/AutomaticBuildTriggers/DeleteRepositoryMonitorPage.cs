/*
 * Modal page that confirms and then deletes one repository monitor, chosen by the
 * RepositoryMonitorId query-string argument. Rendering loads the monitor and tries to deserialize
 * its stored configuration to decide whether to label it a repository monitor or a scheduled job.
 * It then shows a warning and a delete button whose postback deletes the row and closes the modal.
 * The explicit privilege validator loads the same row to choose between an application-scoped task
 * and the global task.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Web.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers
{
    [ModalPage(MinimumHeight = 300)]
    [PageTitle("Delete Repository Monitor")]
    [CanonicalUrl("/administration/repository-monitors/delete")]
    internal sealed class DeleteRepositoryMonitorPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int RepositoryMonitorId { get; set; }

        public static string BuildUrl(int repositoryMonitorId) => HttpArgumentProvider.BuildUrl<DeleteRepositoryMonitorPage>(Arg(nameof(RepositoryMonitorId), repositoryMonitorId));

        protected override async Task CreateChildControlsAsync()
        {
            RepositoryMonitors_Extended repositoryMonitor;
            // FirstOrDefault yields null when no row matches the id, and the page then renders no
            // content at all.
            repositoryMonitor = (await DB.RepositoryMonitors_GetRepositoryMonitorAsync(this.RepositoryMonitorId)).RepositoryMonitors_Extended.FirstOrDefault();
            if (repositoryMonitor == null)
                return;

            // The leading space lets the label be appended straight after the name, giving for
            // example "Delete Nightly Repository Monitor".
            string title = " Repository Monitor";
            // Any failure while deserializing the configuration or reading its attribute is
            // swallowed, which leaves the default repository-monitor label in place.
            try
            {
                var definition = Persistence.DeserializeFromPersistedObjectXml<Privobex.Extensibility.RepositoryMonitors.RepositoryMonitor>(repositoryMonitor.RepositoryMonitor_Configuration, true);
                var attr = AhReflection.GetCustomAttribute<Extensibility.RepositoryMonitors.RepositoryMonitorPropertiesAttribute>(definition.GetType());
                // The label switches to scheduled job only when the definition's type carries the
                // properties attribute with UseScheduleUI set.
                if (attr != null && attr.UseScheduleUI)
                    title = " Scheduled Job";
            }
            catch { }
            this.Title = $"Delete {repositoryMonitor.RepositoryMonitor_Name}{title}";

            this.MainContent.Add(
                InfoBox.Warning(
                    new P($"Are you sure you want to delete the \"{repositoryMonitor.RepositoryMonitor_Name}\" {title.ToLower()}?")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Delete" + title,
                        ClickAsync = async () =>
                        {
                            await DB.RepositoryMonitors_DeleteRepositoryMonitorAsync(this.RepositoryMonitorId);
                            this.CloseModalWindow();
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            var monitor = DB.RepositoryMonitors_GetRepositoryMonitor(this.RepositoryMonitorId).RepositoryMonitors_Extended.FirstOrDefault();
            // A monitor tied to an application is checked against the application-scoped task for
            // that application. A global monitor, or an id with no matching row, falls back to the
            // global management task.
            if (monitor?.Application_Id != null)
                WebUserContext.ValidatePrivileges(Privobex.Security.BuildMasterSecuredTask.ManageApplicationRepositoryMonitors, null, monitor.Application_Id.Value);
            else
                WebUserContext.ValidatePrivileges(Privobex.Security.BuildMasterSecuredTask.ManageRepositoryMonitors);
        }
    }
}
