/*
 * Shows an error page when a user cannot be loaded from a user directory, naming the user and
 * directory from two optional query-string arguments that the static BuildUrl fills in.
 * CreateChildControls builds the page: an error box with a postback button that clears the forms
 * authentication cookie, signs out and sends the browser to the root, then steps for resetting the
 * built-in directory, then an Ajax link to RestartWeb. RestartWeb starts an application shutdown
 * and redirects.
 */
using System;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Error
{
    [CanonicalUrl("/errors/user-not-found")]
    [LicenseNotRequired]
    internal sealed class UserNotFoundErrorPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Optional, so a missing argument leaves the property null; string concatenation turns
        /// null into empty text, and the message then reads "the user ''".
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string DirectoryName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string UserName { get; set; }

        /// <summary>
        /// The parameters come user first, but the query arguments are added directory first; call
        /// it by position with care, since both are strings and a swap still compiles.
        /// </summary>
        public static string BuildUrl(string userName, string directoryName) => HttpArgumentProvider.BuildUrl<UserNotFoundErrorPage>(Arg(nameof(DirectoryName), directoryName), Arg(nameof(UserName), userName));

        protected override void CreateChildControls()
        {
            // The lambda runs only when the button posts back, not while the controls are being
            // built.
            var ajaxEvent = new PostBackButtonLink(
                "Clear Authentication Cookies",
                () =>
                {
                    // Adds an empty cookie under the forms cookie name, so the response overwrites
                    // the browser's existing authentication cookie before SignOut runs.
                    this.Context.Response.Cookies.Add(new System.Web.HttpCookie(FormsAuthentication.FormsCookieName, null));
                    FormsAuthentication.SignOut();
                    // Redirects only after both cookie changes, so the redirect response carries
                    // them.
                    this.Context.Response.RedirectAndCompleteRequest("/");
                }
            );

            // UserName, DirectoryName and the server's machine name are joined straight into the
            // page text.
            this.MainContent.Add(
                new Banner("User Not Found"),
                new ContentContainer(
                    InfoBox.Error(
                        new P(
                            "There was an error attempting to load the user '" + this.UserName + "' from the user directory '" + this.DirectoryName + "'. ",
                            "This can be caused by an invalid user name or if cookies are not cleared after switching directory providers."
                        ),
                        new ActionButtonContainer(ajaxEvent)
                    ),
                    new P(
                        "If the user exists and clearing cookies does not resolve the problem, a " + PrivobexLib.ApplicationName + " system administrator ",
                        "can re-enable the built-in directory and Admin account by logging into the " + PrivobexLib.ApplicationName + " server (i.e. " + Environment.MachineName + ") ",
                        "and executing the following command:"
                    ),
                    new Element("code", "(" + PrivobexLib.ApplicationName.ToLower() + "-installation-directory)\\Service> .\\bmservice.exe resetadminpassword")
                    {
                        Class = "console"
                    },
                    new P(
                        "Once the user directory is reset, the " + PrivobexLib.ApplicationName + " web application must be restarted ",
                        "which can be done by clicking here: ",
                        new A(Ajax.GetUrl(new Action<HttpContext>(RestartWeb)), "Restart Web Application")
                    ),
                    new P("It is also recommended that all users clear their cookies before attempting to visit " + PrivobexLib.ApplicationName + " again.")
                )
            );
        }

        /// <summary>
        /// Reached through the URL from Ajax.GetUrl, and declared as needing the
        /// Admin_ConfigureBuildMaster task on its own, apart from the page.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
        private static void RestartWeb(HttpContext c)
        {
            // InitiateShutdown begins a graceful unload of the application and returns at once, so
            // the redirect is still sent and the browser's next request reaches a restarted
            // application.
            HostingEnvironment.InitiateShutdown();
            c.Response.Redirect("/");
        }

        /// <summary>
        /// The empty body adds no page-level privilege requirement; only RestartWeb declares one.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
