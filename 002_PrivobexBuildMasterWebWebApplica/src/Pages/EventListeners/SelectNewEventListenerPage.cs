/*
 * Lists the event listener types the current user may create, sorted by name, each linking to the
 * create form for that type. Obsolete types are hidden. Users without ManageAll see only types
 * whose attribute explicitly sets RequiresManageAllPrivileges to false, which matches the check
 * the edit page applies, so listed types can be opened there.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.EventListeners
{
    [PageTitle("Create New Event Listener")]
    [CanonicalUrl("/event/listeners/new")]
    [ModalPage(Width = 750, Height = 600)]
    internal sealed class SelectNewEventListenerPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectNewEventListenerPage>();

        protected override void CreateChildControls()
        {
            // Evaluated once before the query so that every candidate type is filtered with the
            // same answer.
            var auth = WebUserContext.CanPerformTask(SecurityTasks.ManageAll);
            this.MainContent.Add(
                new PickList(
                    from c in ExtensionsManager.GetComponentsByBaseClass<EventListenerBase>()
                    where !c.ComponentType.IsDefined(typeof(ObsoleteAttribute))
                    where auth || c.ComponentType.GetCustomAttribute<EventListenerPropertiesAttribute>()?.RequiresManageAllPrivileges == false
                    orderby c.Name
                    select new PickListItem(
                        CreateOrEditEventListenerPage.BuildUrl(c.ComponentType),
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
        /// Only requires a logged-in, non-anonymous user; the filtering above decides which types
        /// that user sees.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            var user = WebUserContext.UserInfo;
            if (user == null || user == UserDirectory.AnonymousUser)
            {
                throw new SecurityException("You must be logged in to view this page.");
            }
        }
    }
}
