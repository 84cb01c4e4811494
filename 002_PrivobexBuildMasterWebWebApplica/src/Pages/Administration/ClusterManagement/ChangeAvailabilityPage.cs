/*
 * Modal page that shows and toggles one of two cluster modes, chosen by the HighAvailability query
 * flag. True selects the service's high-availability mode, and false selects the web application's
 * load-balancing mode. Server-side, it only sets the title and reads the current setting. It
 * passes that setting, the edition flag and URLs for two AJAX methods to a Knockout container,
 * whose side-by-side script renders the controls. ChangeMode saves the new setting and initiates
 * an application shutdown, while Ping just returns a constant.
 */
using System;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;
using Privobex.Web.ClientResources;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement
{
    [ModalPage(Height = 400, Width = 640)]
    [SecuredTaskRequired(BuildMasterSecuredTask.SetupServer)]
    [CanonicalUrl("/administration/high-availability/configure")]
    internal sealed class ChangeAvailabilityPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Parsed from a Y/N query string value.
        /// </summary>
        [YNQueryStringArgument]
        public bool HighAvailability { get; set; }

        public static string BuildUrl(bool highAvailability)
        {
            return HttpArgumentProvider.BuildUrl<ChangeAvailabilityPage>(Arg("HighAvailability", highAvailability));
        }

        protected override void CreateChildControls()
        {

            if (HighAvailability)
            {
                this.Title = "High Availability";
            }
            else
            {
                this.Title = "Load Balancing Configuration";
            }

            // Reads the mode matching the flag, so the client starts from the stored state.
            var isAvalilable = false;
            if (HighAvailability)
            {
                isAvalilable = BuildMasterConfig.Service.HighAvailabilityMode;
            }
            else
            {
                isAvalilable = BuildMasterConfig.Web.LoadBalancingMode;
            }

            

            // The getMachines URL points at ChangeMode and pingMaster points at Ping. The client
            // script therefore reaches both methods only through these generated URLs.
            this.MainContent.Add(
                new KnockoutContainer(this)
                {
                    InputArguments = new
                    {
                        isHighAvailability = this.HighAvailability,
                        isAvalilable,
                        isFree = false,
                        isEnterprise = !LicensingInformation.IsFreeEditionOrInvalid,
                        getMachines = DynamicHttpHandling.GetJavascriptDataUrl(new Func<bool, bool, object>(ChangeMode)),
                        pingMaster = DynamicHttpHandling.GetJavascriptDataUrl(new Func<object>(Ping))
                    }
                },
                new ActionButtonContainer(
                    new Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink()
                )
            );

            return;
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.SetupServer)]
        private static object ChangeMode(bool highAvailability, bool enabled) {
            // The same flag that selected the page's mode selects which setting gets written here.
            if (highAvailability)
            {
                BuildMasterConfig.Service.HighAvailabilityMode = enabled;
            }
            else
            {
                BuildMasterConfig.Web.LoadBalancingMode = enabled;
            }
            
            // Asks ASP.NET to shut down the hosting application, so the changed mode is read again
            // when the application restarts.
            System.Web.Hosting.HostingEnvironment.InitiateShutdown();
            
            return 1000;
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.SetupServer)]
        public static object Ping()
        {
            return 1000;
        }

        /// <summary>
        /// Loads the script that binds the Knockout container's input arguments.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            base.IncludeClientResource(new JavascriptResource("/pages/administration/clustermanagement/changeavailabilitypage.cs.js"));
        }
    }
}
