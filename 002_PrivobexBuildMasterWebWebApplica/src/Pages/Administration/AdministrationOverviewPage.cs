/*
 * Builds the administration landing page. It has a left column of grouped links to administrative
 * pages and a right column with service status, cluster health, recent log messages and reference
 * links. CreateChildControlsAsync builds the whole control tree in one pass. It calls the
 * licensing, service and cluster helpers, and each helper returns a self-contained control. Every
 * link is an AdminBlockLink, which checks the current user's task permission when it is
 * constructed. Service status comes asynchronously from the service messenger, and only when the
 * configuration allows it. Cluster health is computed from node rows read from the database.
 */
using System;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Calendars;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Events;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Infrastructure;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Retention;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AgentListener;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.BuildMaster.Web.WebApplication.Pages.Issues;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Functions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Operations;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.BuildMaster.Web.WebApplication.Pages.TextTemplates;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.SetupTemplates;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration
{
    /// <summary>
    /// The page is exempt from the license requirement, so it can still be reached when the license
    /// is expired or invalid. CreateLicensingWarningsControl relies on this to show its warning on
    /// this page.
    /// </summary>
    [CanonicalUrl("/administration")]
    [LicenseNotRequired]
    [PageTitle("Administration Overview")]
    internal sealed class AdministrationOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Produces the page URL from the type itself, so the route comes from the CanonicalUrl
        /// attribute rather than a hard-coded string here.
        /// </summary>
        public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<AdministrationOverviewPage>();

        /// <summary>
        /// One list item holding a single anchor. Its enabled or disabled state is fixed when the
        /// page is built, not re-evaluated on the client.
        /// </summary>
        sealed class AdminBlockLink : Li
        {
            /// <summary>
            /// A null task means the link is never restricted. When modal is true, the anchor is a
            /// ModalHyperLink, so the target opens in a dialog instead of navigating away.
            /// </summary>
            public AdminBlockLink(string text, string href, BuildMasterSecuredTask? task, bool modal = false)
            {
                var anchor = modal ? (A)new ModalHyperLink() : new A();
                anchor.InnerText = text;

                // Checks the permission only when a task is given. Without it, the link keeps its
                // text but gets the "disabled" class and "#" as its target, so clicking it stays
                // on this page instead of opening the restricted one.
                if (task != null && !WebUserContext.CanPerformTask(task.Value)) {
                    anchor.Classes.Add("disabled");
                    anchor.Href = "#";
                }
                else {
                    anchor.Href = href;
                }

                this.Controls.Add(anchor);
            }
        }
        /// <summary>
        /// The diagnostic panel: a three-column table with a level icon, the logged time and a
        /// linked message for each recent log entry, followed by a button to the full log.
        /// </summary>
        sealed class RecentErrors : Div
        {
            public RecentErrors()
            {
                this.Class = "recent-errors";
                // The two numeric arguments are passed as they stand. Their meaning is defined by
                // the data layer, not here.
                var recentErrors = DB.LogMessages_GetMessages(5, 20);
                // Each log row becomes one table row, and its message link opens the entry in a
                // modal. Messages longer than 100 characters are cut to 97 characters plus "...",
                // which gives exactly 100. For example, a 150-character message shows its first 97
                // characters and the ellipsis, while a 100-character message is shown whole.
                Controls.Add(
                    new H2("Diagnostic Center"),
                    new StyledTable(
                        recentErrors.Select(l =>
                          new Tr(
                              new Td(GetLevelIcon((MessageLevel)l.Message_Level)),
                              new Td(WUtil.FormatUtcDateTime(l.Logged_Date)),
                              new Td(new ModalHyperLink(ViewErrorLogEntryPage.BuildUrl(l.LogMessage_Id), (l.Message_Text.Length > 100) ? (l.Message_Text.Substring(0, 97) + "...") : l.Message_Text))
                              )
                          ),
                        new Tr(new Td(new InfoBlock("There are no recent errors.") { BlockType = InfoBlockType.NoChange, Solid = false }) { Attributes = { { "colspan", "3" } } }) { Visible = !recentErrors.Any() }
                    ),
                    new ActionButtonContainer(new ButtonLink(ErrorLogPage.BuildUrl(), "View Messages") { Classes = { "grey" } })
                );

                // Maps a message level to a CSS-styled span. Any value outside the four named
                // levels, such as a stored number with no enum member, falls to the "unknown"
                // class rather than throwing.
                static Span GetLevelIcon(MessageLevel m)
                {
                    // Every icon carries the "icon" and "clean" classes plus the level class, so
                    // the stylesheet can select on the level alone.
                    Span getSpan(string level)
                    {
                        var s = new Span();
                        s.Classes.Add("icon");
                        s.Classes.Add(level);
                        s.Classes.Add("clean");
                        return s;
                    }

                    // The switch is exhaustive through its discard arm, so a span is always
                    // returned.
                    return m switch
                    {
                        MessageLevel.Debug => getSpan("debug"),
                        MessageLevel.Information => getSpan("info"),
                        MessageLevel.Warning => getSpan("warning"),
                        MessageLevel.Error => getSpan("error"),
                        _ => getSpan("unknown"),
                    };
                }
            }
        }
        /// <summary>
        /// A titled group of links: an H2 heading followed by an unordered list of the given items.
        /// With no items, it renders just the heading and an empty list.
        /// </summary>
        sealed class AdminBlock : Div
        {
            public AdminBlock(string heading, params Li[] content)
                : base(new H2(heading), new Ul(content))
            {
                this.Class = "admin-block";
            }
        }

        /// <summary>
        /// Assembles the page. The licensing warning comes first, then a two-column
        /// "admin-overview" div. The left column holds six link groups. The right column holds the
        /// service status, the cluster overview, recent errors and two further link groups.
        /// Arguments are evaluated left to right, so everything before the awaited service status
        /// is constructed before the await. Everything after it is constructed once the status call
        /// completes.
        /// </summary>
        protected override async System.Threading.Tasks.Task CreateChildControlsAsync()
        {
            this.MainContent.Add(
                new Banner("Administration Overview"),
                new ContentContainer(
                    CreateLicensingWarningsControl(),
                    new Div(
                    new Div(
                        new AdminBlock(
                            "Security & Authentication",
                            new AdminBlockLink("Users & Tasks", UsersPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity),
                            new AdminBlockLink("Change User Directory (LDAP)", SelectUserDirectoryPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity, true),
                            new AdminBlockLink("Integrated Authentication", ToggleIntegratedAuthenticationPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity, true),
                            new AdminBlockLink("API Keys & Access Logs", ApiKeysOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity),
                            new AdminBlockLink("Secure Credentials", ListSecureCredentialsPage.BuildUrl(), BuildMasterSecuredTask.ManageCredentials)
                        ),
                        new AdminBlock(
                            "Applications",
                            new AdminBlockLink("Application Groups", GroupsOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity),
                            new AdminBlockLink("Deactivate or Purge Applications", PurgeApplicationPage.BuildUrl(), BuildMasterSecuredTask.ManageApplications, true),
                            new AdminBlockLink("Backup Applications", BackupAllApplicationsPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity, true),
                            new AdminBlockLink("Restore Applications", RestoreApplicationPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity, true)
                        ),
                        new AdminBlock(
                            "Global & Shared Components",
                            new AdminBlockLink("Configuration Variables", SystemVariablesOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity),
                            new AdminBlockLink("Project & Issue Tracker Sources", IssueSourcesOverviewPage.BuildUrl(), null),
                            new AdminBlockLink("Secure Resources", ListSecureResourcesPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity),
                            new AdminBlockLink("Application Setup Templates", SetupTemplatesOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageApplications),
                            new AdminBlockLink("Release Calendars", ManageCalendarsPage.BuildUrl(), null),
                            new AdminBlockLink("Script Assets", ListScriptsPage.BuildUrl(), BuildMasterSecuredTask.ManageScripts),
                            new AdminBlockLink("Text Templates", TextTemplatesOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageScripts),
                            new AdminBlockLink("Build Triggers & Scheduled Jobs", AutomaticBuildTriggersOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity)
                        ),
                        new AdminBlock(
                            "Infrastructure",
                            new AdminBlockLink("Servers", ServerOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageServers),
                            new AdminBlockLink("Roles", ServerRolesOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageServers),
                            new AdminBlockLink("Environments", EnvironmentOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageServers),
                            new AdminBlockLink("Import Configuration", ImportInfrastructurePage.BuildUrl(), BuildMasterSecuredTask.ManageServers, true),
                            new AdminBlockLink("Export Configuration", ExportInfrastructurePage.BuildUrl(), BuildMasterSecuredTask.ManageServers, true),
                            new AdminBlockLink("Automatic Sync Settings", InfrastructureSyncSettingsPage.BuildUrl(), BuildMasterSecuredTask.ManageServers, true),
                            new AdminBlockLink("Agent Listener Dashboard", AgentListenerDashboard.BuildUrl(), BuildMasterSecuredTask.ManageServers)
                        ),
                        new AdminBlock(
                            "Storage & Backup",
                            new AdminBlockLink("Artifacts", ListArtifactsPage.BuildUrl(), BuildMasterSecuredTask.ManageArtifacts),
                            new AdminBlockLink("Backup Applications", BackupAllApplicationsPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity, true),
                            new AdminBlockLink("Restore Applications", RestoreApplicationPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity, true),
                            new AdminBlockLink("Retention Policies", RetentionPoliciesOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity),
                            new AdminBlockLink("Raft Repositories", ListRaftsPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity)
                        ),
                        new AdminBlock(
                            "System",
                            new AdminBlockLink("License Key & Activation", LicensingOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity),
                            new AdminBlockLink("Extensions (Plug-ins)", ExtensionsOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity),
                            new AdminBlockLink("Software Updates", UpdatesPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity),
                            new AdminBlockLink("SMTP Settings", SmtpConfigurationPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity, true),
                            new AdminBlockLink("Proxy Settings", ProxyConfigurationPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity, true),
                            new AdminBlockLink("Advanced Settings", AllSettingsPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity)
                        )
                    )
                    { Class = "left" },
                    new Div(
                        await CreateServiceContainerAsync(),
                        CreateClusterContainer(),
                        new RecentErrors { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageSecurity) },
                        new TwoColumnContainer(
                            new AdminBlock(
                               "Additional Logs & Events",
                               new AdminBlockLink("Executions", ExecutionsOverviewPage.BuildUrl(), null),
                               new AdminBlockLink("Customer Experience & Improvement", CeipPage.BuildUrl(), null),
                               new AdminBlockLink("Event Log", EventsOverviewPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity),
                               new AdminBlockLink("API Access Logs", ApiKeyLogsPage.BuildUrl(), BuildMasterSecuredTask.ManageSecurity)
                           ),
                           new AdminBlock(
                               "Reference Documentation",
                               new AdminBlockLink("Operations", OperationsListingPage.BuildUrl(), null),
                               new AdminBlockLink("Native API", ApiReferencePage.BuildUrl(), null),
                               new AdminBlockLink("Functions", FunctionsListingPage.BuildUrl(), null)
                           )
                        )
                    )
                    { Class = "right" }
                    ) { Class = "admin-overview" }
                )
            );
        }
        /// <summary>
        /// Always returns a warning box. It stays hidden unless the license is expired or invalid,
        /// so callers can add it unconditionally.
        /// </summary>
        private ISimpleControl CreateLicensingWarningsControl()
        {
            const string privobexDotComLicensing = "https://licensing.example/?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster7";

            // Starts hidden. Each branch below makes it visible only after filling in its heading
            // and text.
            var warningsContainer = InfoBox.Warning();
            warningsContainer.Visible = false;

            // Expiry is tested before validity. A key that is both expired and invalid therefore
            // gets only the expired message, which adds the trial-key link the invalid-license
            // text lacks.
            if (LicensingInformation.Current.IsLicenseKeyExpired)
            {
                warningsContainer.Controls.Add(new H2("Your license has expired!"));
                warningsContainer.Controls.Add(new P("A valid license key is required to use BuildMaster. See our guide on ", PrivobexDotComLinks.LicenseSelfServiceKb1810("self-service licensing and renewals"), " for assistance with renewing your license. If this is an emergency, please generate a trial key at ", new A("licensing.example") { Href = privobexDotComLicensing }, " and contact Privobex support with any questions."));
                warningsContainer.Visible = true;
            }
            else if (!LicensingInformation.Current.IsValid)
            {
                warningsContainer.Controls.Add(new H2("Your license is invalid"));
                warningsContainer.Controls.Add(new P("A valid license key is required to use BuildMaster. See our guide on ", PrivobexDotComLinks.LicenseSelfServiceKb1810("self-service licensing and renewals"), " for assistance with creating your license."));
                warningsContainer.Visible = true;
            }

            return warningsContainer;
        }
        /// <summary>
        /// Shows live service status when the web node can reach the service. Otherwise it shows a
        /// warning explaining why no status is available.
        /// </summary>
        private static async System.Threading.Tasks.Task<ISimpleControl> CreateServiceContainerAsync()
        {
            var serviceContainer = new SimplePageControl();

            if ((!BuildMasterConfig.Service.HighAvailabilityMode && !BuildMasterConfig.Web.LoadBalancingMode)
                || ((BuildMasterConfig.Service.MessengerEndpoint?.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase) ?? false))
                )
            {
                // The page waits on this call before rendering the rest of the right column.
                var info = await BuildMasterServiceMessenger.GetStatusAsync();
                // A Running status gets the "success" icon class and a fixed OK message. Any other
                // status shows the service's error text, or a generic not-running line when that
                // is null. The manage button is rendered only for users allowed the ManageSecurity
                // task.
                serviceContainer.Controls.Add(
                    new Div(
                        new H2("BuildMaster Service Status"),
                        new Div(
                            new Div() { Classes = { "service-status-icon", info.Status == ExtendedServiceStatus.Running ? "success" : "error" } },
                            new Div(new H3(info.Status.ToString()), info.Status == ExtendedServiceStatus.Running ? "Service appears to be OK" : info.ErrorText ?? "Service is not currently running"),
                            new ButtonLink(ServiceMonitorPage.BuildUrl(), "Manage Service") { Classes = { "button", "solid", "grey" }, Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageSecurity) }
                        )
                        { Classes = { "details" } }
                    )
                    { Classes = { "service-status" } }
                );
            }
            else
            {
                serviceContainer.Controls.Add(
                    new Div(
                        new H2("BuildMaster Service Status"),
                        InfoBox.Warning("This BuildMaster instance is configured for Load Balancing and/or High Availability, which means that the web application nodes cannot communicate with the service nodes unless you ", "configure the service messenger to work over TCP.")
                    )
                );
            }

            return serviceContainer;
        }
        /// <summary>
        /// Summarises cluster health from node rows. "S" rows count as service nodes and "W" rows
        /// as web nodes, and each mode that is switched on can lower the resulting status.
        /// </summary>
        private static ISimpleControl CreateClusterContainer()
        {
            var serviceContainer = new SimplePageControl();

            var nodes = BuildMaster.Data.DB.ClusterNodes_GetNodes();
            // A service node counts as stale when its last update is older than the configured
            // number of minutes. For example, with a timer of 10, a node last updated 12 minutes
            // ago is stale. The TimeSpan arguments are hours, minutes and seconds.
            var staleTime = DateTime.UtcNow - new TimeSpan(0, BuildMasterConfig.Service.FailoverStaleTimer, 0);

            var serviceNodeCount = nodes.Count(s => s.NodeType_Code == "S");
            var staleServiceNodes = nodes.Count(s => s.NodeType_Code == "S" && s.LastUpdated_Date < staleTime);
            // True only when exactly one service node is flagged primary and there is more than
            // one service node in total. A single-node or zero-node setup is therefore never
            // treated as healthy here.
            var primaryHasPulse = nodes.Count(s => s.NodeType_Code == "S" && s.Primary_Indicator == true) == 1 && serviceNodeCount > 1;

            // Web nodes are counted only if they reported within the last 24 hours, so old entries
            // do not inflate the load-balancing count.
            var webNodeCount = nodes.Count(s => s.NodeType_Code == "W" && s.LastUpdated_Date >(DateTime.UtcNow.AddDays(-1)));

            var hasIssues = staleServiceNodes > 0;

            string statusClass, status, message;
            // With either cluster mode on, the status starts as "Unknown"/"info" and an empty
            // message. The high-availability check sets the base status, and the load-balancing
            // check can then lower it or extend the message.
            if (BuildMasterConfig.Service.HighAvailabilityMode || BuildMasterConfig.Web.LoadBalancingMode)
            {
                message = "";
                status = "Unknown";
                statusClass = "info";
                if (BuildMasterConfig.Service.HighAvailabilityMode)
                {
                    // Without a pulse, the message depends on the service node count. Exactly one
                    // service node reports a missing secondary. Zero or several reports a missing
                    // primary, for example three service nodes with none, or two, flagged primary.
                    if (!primaryHasPulse)
                    {
                        statusClass = "error";
                        status = "Unhealthy";
                        message = serviceNodeCount == 1
                            ? "No secondary service nodes available." : "No primary service node available.";
                    }
                    else if (hasIssues)
                    {
                        statusClass = "warning";
                        status = "At Risk";
                        message = "Some service nodes are not available.";
                    }
                    else
                    {
                        statusClass = "success";
                        status = "Healthy";
                        message = "All service nodes are available.";
                    }
                }

                if (BuildMasterConfig.Web.LoadBalancingMode)
                {
                    // Fewer than two recently active web nodes means load balancing looks
                    // inactive. This downgrades only "success" or "info" to "At Risk", so an
                    // existing "error" from the high-availability check is kept, and the note is
                    // appended to any earlier message.
                    if (webNodeCount < 2)
                    {
                        if (statusClass == "success" || statusClass == "info")
                        {
                            statusClass = "warning";
                            status = "At Risk";
                        }
                        message += " Load balancing appears inactive.";
                    }
                    else
                    {
                        // With two or more web nodes, the status is raised to "Healthy" only when
                        // high availability is off. Otherwise the high-availability result stands,
                        // and only the server count is appended.
                        if (!BuildMasterConfig.Service.HighAvailabilityMode)
                        {
                            statusClass = "success";
                            status = "Healthy";
                        }
                        message += $" Load balancing across {webNodeCount} servers.";
                    }
                }
            }
            else
            {
                // Neither mode is on, so node rows are not used for the status shown.
                statusClass = "info";
                status = "Not Configured";
                message = "BuildMaster is not configured as a cluster.";
            }

            // Uses the same "service-status" markup as the service panel, so both panels share the
            // stylesheet's icon and detail styling. The icon class is whichever statusClass the
            // checks above produced.
            serviceContainer.Controls.Add(
                    new Div(
                        new H2("BuildMaster Cluster Overview"),
                        new Div(
                            new Div() { Classes = { "service-status-icon", statusClass } },
                            new Div(new H3(status), message),
                            new ButtonLink(ClusterManagementPage.BuildUrl(), "More Info") { Class = "button solid grey" }
                        )
                        { Classes = { "details" } }
                    )
                    { Classes = { "service-status" } }
                );

            return serviceContainer;
        }

        /// <summary>
        /// The explicit implementation has an empty body. Access on this page is narrowed per link
        /// by AdminBlockLink and by the Visible flags on the right-column panels.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() { }

        /// <summary>
        /// Adds the page's own stylesheet, which supplies the layout classes used above, such as
        /// admin-overview, left/right, admin-block and service-status.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/administration/administrationoverviewpage.cs.css"));
        }
    }
}
