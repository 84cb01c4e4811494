/*
 * Renders the tab strip shown across an application's settings pages, with one tab per settings
 * page. The tab matching the caller's SelectedTab is marked as current. The constructor resolves
 * the application's configuration once and uses it, together with a global legacy flag, to hide
 * tabs that do not apply. WriteHtml then writes the tabs with output formatting switched off.
 */
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ApplicationSettingsTabs : SimplePageControl
    {
        /// <summary>
        /// NameAndVariables, LegacyTemplateVariables, DatabaseConnections and AutomaticBuilds have
        /// no tab below, so passing them marks no tab as selected.
        /// </summary>
        public enum SelectedTab
        {
            NameAndVariables,
            Basic,
            Variables,
            LegacyTemplateVariables,
            Deployables,
            DatabaseConnections,
            AutomaticBuilds,
            Credentials,
            Resources,
            Permissions,
            Advanced,
            SetUp
        }

        private SelectedTab selectedTab;
        /// <summary>
        /// Plain int copy of the id, reused by each tab's BuildUrl call.
        /// </summary>
        private int applicationId;
        private Applications.ApplicationConfiguration config;

        public ApplicationSettingsTabs(SelectedTab selectedTab, ApplicationId applicationId)
        {
            this.selectedTab = selectedTab;
            this.applicationId = applicationId.Id;
            // Falls back to a default-constructed configuration when TryCreate returns null, so
            // the setup-tab check reads an empty template name instead of failing.
            this.config = Applications.ApplicationConfiguration.TryCreate(ApplicationCache.GetApplication(applicationId)) ?? new Applications.ApplicationConfiguration();

            this.Controls.Add(
                new SolidTabs(
                    new Tab(new A(ApplicationSetupPage.BuildUrl(this.applicationId), "Application Setup"), this.selectedTab == SelectedTab.SetUp) 
                    {
                        // The setup tab is shown only when the configuration names a
                        // quick-settings template.
                        Visible = !string.IsNullOrEmpty(this.config?.QuickSettingsTemplateName)
                    },
                    new Tab(new A(ApplicationBasicSettingsPage.BuildUrl(this.applicationId), "Basic Settings"), this.selectedTab == SelectedTab.Basic),
                    new Tab(new A(ApplicationVariablesPage.BuildUrl(this.applicationId), "Variables"), this.selectedTab == SelectedTab.Variables),
                    new Tab(new A(DeployablesOverviewPage.BuildUrl(this.applicationId), "Deployables"), this.selectedTab == SelectedTab.Deployables) 
                    { 
                        // The Deployables tab appears only when the legacy deployables option in
                        // BuildMasterConfig is on.
                        Visible = BuildMasterConfig.Legacy.Deployables
                    },
                    new Tab(new A(ListSecureCredentialsPage.BuildUrl(this.applicationId), "Credentials"), this.selectedTab == SelectedTab.Credentials),
                    new Tab(new A(ListSecureResourcesPage.BuildUrl(this.applicationId), "Resources"), this.selectedTab == SelectedTab.Resources),
                    new Tab(new A(ApplicationTasksPage.BuildUrl(this.applicationId), "Permissions"), this.selectedTab == SelectedTab.Permissions),
                    new Tab(new A(AdvancedApplicationSettingsPage.BuildUrl(this.applicationId), "Advanced"), this.selectedTab == SelectedTab.Advanced)
                )
            );
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Saves the writer's formatting flag and restores it after base.WriteHtml. This way,
            // markup written later with the same writer keeps its original formatting setting.
            bool disabled = writer.DisableFormatting;
            writer.DisableFormatting = true;
            base.WriteHtml(writer);
            writer.DisableFormatting = disabled;
        }
    }
}
