/*
 * Lists configuration settings for administrators and lets the browser change them or restart the
 * web application. CreateChildControls gathers the settings, sorted by scope and then by property
 * name, and turns them into models. It hands those models to a client-side Knockout entry point,
 * along with data URLs for the two Ajax methods. The client posts a setting name and value to
 * ChangeSetting, which writes the value straight to the stored setting. The client can call
 * Restart separately.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration
{
    /// <summary>
    /// Supports viewing and editing advanced settings.
    /// </summary>
    [Privobex.Licensing.LicenseNotRequired]
    [PageTitle("Advanced Settings")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    [CanonicalUrl("/administration/all-settings")]
    internal sealed class AllSettingsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Optional query-string flag that stays false when absent; it is passed to
        /// AllSettings.GetAllSettings to choose which settings are listed.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool ShowAll { get; set; }
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<AllSettingsPage>();
        }
        /// <summary>
        /// Appends the setting name as a URL fragment, so BuildUrl("X") yields the page URL
        /// followed by "#X"; the name is not escaped.
        /// </summary>
        public static string BuildUrl(string settingName)
        {
            return BuildUrl() + "#" + settingName;
        }

        protected override void CreateChildControls()
        {
            // Scope is the primary sort key, so property names only order settings within the same
            // scope; the list is built before it is serialized into the page arguments.
            var allsettings = AllSettings.GetAllSettings(this.ShowAll)
                .OrderBy(s => s.Scope)
                .ThenBy(s => s.Property.Name)
                .Select(s => s.ToModel())
                .ToList();

            this.MainContent.Add(
                new KnockoutContainer(this)
                {
                    EntryPoint = "AdvancedSettingsPage.Init",
                    InputArguments = new
                    {
                        administrationUrl = AdministrationOverviewPage.BuildUrl(),
                        restart = DynamicHttpHandling.GetJavascriptDataUrl((Func<object>)Restart),
                        changeSetting = DynamicHttpHandling.GetJavascriptDataUrl((Func<string, object, object>)ChangeSetting),
                        allSettings = allsettings
                    }
                }
            );
        }

        [AjaxMethod]
        private static object ChangeSetting(string name, object newValue)
        {
            // An unknown name throws InvalidOperationException rather than returning false, so the
            // caller only receives true when the value was assigned.
            var allSettings = AllSettings.GetSetting(name) ?? throw new InvalidOperationException("Setting " + name + " not found.");

            allSettings.Value = newValue;
            return true;
        }

        [AjaxMethod]
        private static object Restart()
        {
            // InitiateShutdown only starts the ASP.NET shutdown, so the true result can still be
            // returned to the browser.
            System.Web.Hosting.HostingEnvironment.InitiateShutdown();
            return true;
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/administration/allsettingspage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/administration/allsettingspage.cs.js"));

            // The dark-mode stylesheet is included after the base stylesheet, so its rules come
            // later on the page.
            if (this.IsDarkModeEnabled)
                this.IncludeClientResource(new StylesheetResource("/pages/administration/allsettingspage.cs.darkmode.css"));
        }
    }
}
