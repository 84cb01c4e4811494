/*
 * Builds a pick list of installed RepositoryMonitor components that are not marked obsolete,
 * sorted by name. Each item links to EditRepositoryMonitorPage for that type and the optional
 * application. The privilege check uses the editor's own scope rule, so this list is guarded the
 * same way as the page it leads to.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers
{
    /// <summary>
    /// Lists the repository monitor types a build trigger can be made of; each opens the editor
    /// for a new monitor of that type, in the application when one is given.
    /// </summary>
    [ModalPage(Width = 750, Height = 600)]
    [PageTitle("Create New Build Trigger")]
    [CanonicalUrl("/administration/automatic-build-triggers/new")]
    internal sealed class SelectBuildTriggerPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }

        public static string BuildUrl(int? applicationId = null) => HttpArgumentProvider.BuildUrl<SelectBuildTriggerPage>(Arg(nameof(ApplicationId), applicationId));

        protected override void CreateChildControls()
        {
            // IsDefined with inherit set to false looks only at the type itself, so a type is
            // hidden only when its own class carries ObsoleteAttribute.
            this.MainContent.Add(
                new PickList(
                    from c in ExtensionsManager.GetComponentsByBaseClass<RepositoryMonitor>()
                    where !c.ComponentType.IsDefined(typeof(ObsoleteAttribute), false)
                    orderby c.Name
                    select new PickListItem(
                        EditRepositoryMonitorPage.BuildUrl(c.ComponentType, this.ApplicationId),
                        c.Name,
                        c.Description
                    )
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// An application id requires that application's monitor privilege; with no id, the global
        /// one is required.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() => EditRepositoryMonitorPage.ValidateScope(this.ApplicationId);
    }
}
