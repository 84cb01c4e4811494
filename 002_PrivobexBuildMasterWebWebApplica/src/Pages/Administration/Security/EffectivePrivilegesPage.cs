/*
 * Provides a modal page for testing one user's effective privileges in a chosen user directory,
 * optionally narrowed to an application and an environment. The server side only renders a user
 * picker, the dropdowns and an empty container, then passes their IDs, the directory ID and the
 * AJAX URL of GetPrivileges to EffectivePrivilegesPage.Init. The client script calls GetPrivileges
 * with the current selections and receives a sorted list of privilege names to display in the
 * container.
 */
using System;
using System.Linq;
using System.Web.UI;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using static Privobex.PrivobexLib.Util;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePrivileges)]
    [PageTitle("View Effective Privileges")]
    [CanonicalUrl("/administration/security/privileges/view-effective")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    internal sealed class EffectivePrivilegesPage : BuildMasterSimplePage
    {
        public static string BuildUrl(int directoryId, string userName = null)
        {
            return HttpArgumentProvider.BuildUrl<EffectivePrivilegesPage>(
                SimplePageBase.Arg("DirectoryId", directoryId),
                SimplePageBase.Arg("UserName", userName)
            );
        }

        /// <summary>
        /// DirectoryId is required and is sent unchanged to the client, which passes it back on
        /// every AJAX call.
        /// </summary>
        [QueryStringArgument]
        public int DirectoryId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string UserName { get; set; }

        protected override void CreateChildControls()
        {
            var ctlUser = new PrincipalPicker
            {
                ID = "ctlUser",
                PrincipalTypeFilter = PrincipalPickerFilter.Users,
                AllowMultiple = false,
                SelectedPrincipal = this.UserName
            };

            this.MainContent.Add(
                new SlimFormField("User:", ctlUser)
            );

            SelectList ddlApplication = null, ddlEnvironment = null, ddlFeed = null;
            // Application names are sorted alphabetically, and each option carries the numeric ID
            // as its value for the AJAX call.
            this.MainContent.Add(
                new SlimFormField("Application:", ddlApplication = new SelectList(Privobex.BuildMaster.ApplicationCache.GetApplications(false).OrderBy(a => a.Application_Name).Select(a => new SelectListItem(a.Application_Name, a.Application_Id.ToString()))) { ID = "ddlApplication" })
            );

            ddlEnvironment = new SelectList { ID = "ddlEnvironment" };
            ddlEnvironment.Items.AddRange(DB.Environments_GetEnvironments().Select(e => new SelectListItem(e.Environment_Name, e.Environment_Id.ToString())));
            this.MainContent.Add(
                new SlimFormField("Environment:", ddlEnvironment)
            );

            var ctlContainer = new Div
            {
                ID = "ctlContainer",
                Style = "margin-top: 10px;"
            };

            this.MainContent.Add(
                ctlContainer,
                new ActionButtonContainer(new CloseModalButtonLink { InnerText = "Close" })
            );

            this.HeadContent.Add(new RenderJQueryDocReadyDelegator(w =>
            {
                w.Write("EffectivePrivilegesPage.Init(");
                // The Func cast picks out GetPrivileges as a delegate for Ajax.GetUrl. Its
                // parameter order is the order the client must send values in.
                JavaScript.WriteJson(w, new
                {
                    ajaxUrl = Ajax.GetUrl((Func<int, string, int?, int?, int?, object>)GetPrivileges),
                    userControlId = ctlUser.ID,
                    appControlId = ddlApplication?.ID,
                    envControlId = ddlEnvironment?.ID,
                    feedControlId = ddlFeed?.ID,
                    directoryId = this.DirectoryId,
                    containerId = ctlContainer.ID
                });
                w.Write(");");
            }));
        }

        /// <summary>
        /// This runs as a static AJAX endpoint, so it uses only its arguments and not any page
        /// state.
        /// </summary>
        [AjaxMethod]
        private static object GetPrivileges(int directoryId, string userName, int? applicationId, int? environmentId, int? feedId)
        {
            var checker = TaskChecker.Create(directoryId);
            var userDir = Factory.CreateUserDirectory(directoryId);

            var user = userDir.TryGetUser(userName);
            // An unknown user name returns null instead of throwing, so the client receives an
            // empty result.
            if (user == null)
                return null;

            // A missing application or environment is passed as 0.
            var tasks = checker.GetEffectivePrivileges(user, applicationId ?? 0, environmentId ?? 0, null);

            // Each task's ToString() text is computed once, and the result is sorted by that text
            // and reduced to the names alone.
            return tasks
                .Select(t => new { t, name = t.ToString() })
                .OrderBy(a => a.name)
                .Select(a => a.name);
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/administration/security/effectiveprivilegespage.cs.css"));
            this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/administration/security/effectiveprivilegespage.cs.js"));

            // The dark-mode stylesheet is added after the base stylesheet, so its rules come later
            // in the page.
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/administration/security/effectiveprivilegespage.cs.darkmode.css"));
            }
        }
    }
}
