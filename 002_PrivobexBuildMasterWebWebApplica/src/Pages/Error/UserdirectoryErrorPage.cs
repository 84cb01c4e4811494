/*
 * Shows an error page for a user directory that failed to load, with its name and ID from optional
 * query-string arguments that BuildUrl fills in. CreateChildControls lays out an error box, the
 * steps for resetting the built-in directory through the service executable on the server, and an
 * Ajax link to RestartWeb. RestartWeb starts an application shutdown and redirects to the root.
 * There is no cookie-clearing button here.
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
    [CanonicalUrl("/errors/directory")]
    [LicenseNotRequired]
    [SkipIntegratedAuthentication]
    internal sealed class UserDirectoryErrorPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Nullable, so a missing argument stays null and the interpolated message shows "(ID=)".
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Id { get;set; }
        [QueryStringArgument(IsOptional = true)]
        public string Name { get; set; }

        /// <summary>
        /// Takes a non-nullable id, so every URL built here carries an Id; for example, id 3 with
        /// name "LDAP" yields both arguments.
        /// </summary>
        public static string BuildUrl(int id, string name) => HttpArgumentProvider.BuildUrl<UserDirectoryErrorPage>(Arg(nameof(Id), id), Arg(nameof(Name), name));

        protected override void CreateChildControls()
        {
            // Name and Id are interpolated directly into the message.
            this.MainContent.Add(
                new Banner("User Directory Error"),
                new ContentContainer(
                    InfoBox.Error(
                        new P($"There was an error attempting to load the user directory '{this.Name}' (ID={this.Id}). This is likely ",
                        "a result of the PrivobexCore extension failing to load, or some other custom user directory load failure.")
                    ),
                    new P(
                        "If fixing the extension load error does not resolve the problem, a " + PrivobexLib.ApplicationName + " system administrator ",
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
        /// Admin_ConfigureBuildMaster task.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
        private static void RestartWeb(HttpContext c)
        {
            // Starts a graceful shutdown and returns at once, so the redirect still goes out.
            HostingEnvironment.InitiateShutdown();
            c.Response.Redirect("/");
        }

        /// <summary>
        /// Adds no page-level privilege requirement; the restart method carries its own.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
