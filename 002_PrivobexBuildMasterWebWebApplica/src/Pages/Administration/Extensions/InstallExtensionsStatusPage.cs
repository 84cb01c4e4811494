/*
 * Shows a modal whose script polls the running extension update for its status and, on Windows,
 * can also trigger a website restart. Both actions are Ajax endpoint URLs passed to that script.
 */
using System;
using System.Web.Hosting;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Documentation;
using Privobex.Security;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions
{
    [CanonicalUrl("/administration/extensions/install/status")]
    [PageTitle("Install Extensions")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageExtensions)]
    internal sealed class InstallExtensionsStatusPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<InstallExtensionsStatusPage>();

        /// <summary>
        /// restartWeb is null on non-Windows platforms, so the script gets no restart endpoint
        /// there.
        /// </summary>
        protected override void CreateChildControls() => this.MainContent.Add(
            new KnockoutContainer(this)
            {
                EntryPoint = "InstallExtensionsStatusPage.Init",
                InputArguments = new
                {
                    getUpdateStatus = Ajax.GetUrl(new Func<object>(GetUpdateStatus)),
                    restartWeb = PrivobexLib.IsWindows ? Ajax.GetUrl(new Action(RestartWeb)) : null
                }
            }
        );

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/administration/extensions/installextensionsstatuspage.cs.js"));
        }

        [AjaxMethod]
        private static object GetUpdateStatus()
        {
            var updater = ExtensionUpdater.Current;
            // Null when no install has set Current in this application process, leaving the script
            // nothing to show.
            if (updater == null)
                return null;

            // information is just the inverse of error, so one error logged during the run marks
            // every later status as an error.
            return new
            {
                message = updater.LatestMessage,
                type = new
                {
                    error = updater.Error,
                    information = !updater.Error
                },
                done = updater.Done
            };
        }

        /// <summary>
        /// Shuts down the hosted application, the same call ExtensionUpdater makes after a run that
        /// did not fail.
        /// </summary>
        [AjaxMethod]
        private static void RestartWeb() => HostingEnvironment.InitiateShutdown();
    }
}
