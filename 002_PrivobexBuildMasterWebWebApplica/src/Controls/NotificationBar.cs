/*
 * Renders an empty placeholder div and an inline script that fills it by fetching an AJAX
 * endpoint, then repeats the fetch 10 seconds after each response. The endpoint, GetNotifications,
 * asks GetNotificationAsync for a list of Notification divs and writes them inside a div with ID
 * "notifications", which the client script extracts from the response. GetNotificationAsync starts
 * the database alerts query (GetAlertsAsync) and extension initialization first, runs the
 * synchronous checks, and only then awaits each task. The alerts XML it gets back feeds most of
 * the later checks: service warnings, update reminders, error log, server health, manual actions
 * and active deployments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Ajax = Privobex.Web.Handlers.Ajax;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public sealed class NotificationBar : ISimpleControl
    {
        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.Write("<div id=\"notification-bar-wrapper\"></div>");
            writer.Write("<script type=\"text/javascript\">$(function(){");
            writer.Write("var fn = function(){");
            // The " #notifications" suffix tells jQuery's load to insert only that element's
            // contents from the response. The completion callback clears the fixed height, stores
            // the real height in sessionStorage, and schedules the next poll, so polls never
            // overlap.
            writer.Write("$('#notification-bar-wrapper').load('" + Ajax.GetUrl(GetNotifications) + " #notifications', [], " + "function(){ $(this).css({height: ''}); window.sessionStorage && (sessionStorage.notificationBarHeight = $(this).height()); setTimeout(fn, 10000);}" + ");");
            // The first fetch is deferred until the browser is idle when requestIdleCallback
            // exists; otherwise it runs at once.
            writer.Write("}; window.requestIdleCallback ? requestIdleCallback(fn) : fn();");
            // Reserves the last known bar height before the first fetch returns, so the page does
            // not jump on each navigation within the same browser session.
            writer.Write("window.sessionStorage && sessionStorage.notificationBarHeight && $('#notification-bar-wrapper').css({height: sessionStorage.notificationBarHeight + 'px'});");
            writer.Write("});</script>");
        }

        [Privobex.Web.Handlers.AjaxMethod, ForceManualTaskValidation, Privobex.Licensing.LicenseNotRequired]
        private static async System.Threading.Tasks.Task GetNotifications(HttpContext context)
        {
            // When GetNotificationAsync returns null (no web user context), nothing is written, so
            // the client finds no #notifications and the wrapper is emptied, while polling
            // continues.
            if (await GetNotificationAsync() is { } notifications)
            {
                // The ID must match the selector in the client script above, or the bar stays
                // empty.
                ISimpleControl div = new Privobex.Web.Controls.SimpleHtml.Div(notifications) { ID = "notifications" };
                div.WriteHtml(new SlimHtmlTextWriter(context.Response.Output));
            }
        }

        private static async Task<IEnumerable<Notification>> GetNotificationAsync()
        {
            var notifications = new List<Notification>();

            // Returns null rather than an empty list, so the caller writes no container at all.
            if (!WebUserContext.IsAvailable)
                return null;

            // Both tasks are started before the synchronous checks below so the database query and
            // extension initialization overlap with them; they are awaited only where their
            // results are first needed.
            var statusTask = GetAlertsAsync();
            var initTask = ExtensionsManager.WaitForInitializationAsync();

            if (WUtil.SystemHealth.LicenseError)
            {
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(
                    new A(BuildMaster.Web.WebApplication.Pages.Administration.Licensing.LicensingOverviewPage.BuildUrl(), "Severe Error: There is a problem with a license key.")
                )));
            }

            var user = WebUserContext.UserInfo;

            var serviceStatus = BuildMasterServiceMessenger.GetStatus();
            var status = await statusTask;

            // A missing IgnoreServiceWarning attribute casts to null, which is not true, so the
            // stopped-service error shows unless the alerts explicitly set it to true.
            if ((bool?)status.Attribute("IgnoreServiceWarning") != true && serviceStatus == ExtendedServiceStatus.Stopped)
            {
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(
                    new A(BuildMaster.Web.WebApplication.Pages.Administration.ServiceMonitorPage.BuildUrl(), "Severe Error: The BuildMaster Service is not running.")
                )));
            }

            await initTask;

            var extensions = ExtensionsManager.GetExtensions();
            // Also fires when no extensions are registered at all, since All on an empty sequence
            // would be true anyway.
            if (!extensions.Any() || extensions.All(e => !e.LoadResult.Loaded))
            {
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(
                    new A(BuildMaster.Web.WebApplication.Pages.Administration.Extensions.ExtensionsOverviewPage.BuildUrl(), "Severe Error: Extensions could not be loaded.")
                )));
            }
            // A null LoadExceptions collection is treated as empty, so only failed extensions that
            // actually report a DeprecatedExtensionException trigger this.
            if (extensions.Any(e => !e.LoadResult.Loaded && (e.LoadResult.LoadExceptions ?? Enumerable.Empty<Exception>()).OfType<DeprecatedExtensionException>().Any()))
            {
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(
                    new A(BuildMaster.Web.WebApplication.Pages.Administration.Extensions.ExtensionsOverviewPage.BuildUrl(), "Severe Error: At least one extension is deprecated and must be updated.")
                )));
            }

            // Matching is by exact name, and a missing extension is reported the same way as one
            // that failed to load.
            var privobexCore = extensions.FirstOrDefault(e => e.Name == "PrivobexCore");
            if (privobexCore == null || !privobexCore.LoadResult.Loaded)
            {
                notifications.Add(new Notification(NotificationType.warning, InfoBlock.Warning(
                    new A(BuildMaster.Web.WebApplication.Pages.Administration.Extensions.ExtensionsOverviewPage.BuildUrl(), "Warning: The Privobex Core extension is not loaded; most BuildMaster functionality will be missing.")
                )));
            }

            var scripting = extensions.FirstOrDefault(e => e.Name == "Scripting");
            if (scripting == null || !scripting.LoadResult.Loaded)
            {
                notifications.Add(new Notification(NotificationType.warning, InfoBlock.Warning(
                    new A(BuildMaster.Web.WebApplication.Pages.Administration.Extensions.ExtensionsOverviewPage.BuildUrl(), "Warning: The Scripting extension is not loaded; most BuildMaster functionality (Operations, Functions) will be missing.")
                )));
            }

            // The update reminder appears only to users allowed to configure BuildMaster.
            if ((bool?)status.Attribute("ExtUpdateReminder") == true && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
            {
                notifications.Add(
                    new Notification(
                        NotificationType.update,
                        InfoBlock.Success(new A(BuildMaster.Web.WebApplication.Pages.Administration.Extensions.ExtensionsOverviewPage.BuildUrl(), "There are extension updates available for download."))
                    )
                );
            }

            // Null when there is no current license, no key, or no expiry date; the first and
            // third branches then stay silent.
            var expires = LicensingInformation.Current?.LicenseKey?.ExpiresDate;
            // The branches are exclusive and checked in order: expired, then trial, then expiring
            // within 45 days.
            if (expires.HasValue && expires <= DateTime.Now)
            {
                notifications.Add(
                    new Notification(
                        NotificationType.error,
                        new A("Error: Your license key has expired.") { Href = BuildMaster.Web.WebApplication.Pages.Administration.Licensing.LicensingOverviewPage.BuildUrl() }
                    )
                );
            }
            else if (LicensingInformation.Current?.LicenseKey?.LicenseType == Privobex.Licensing.BuildMasterLicenseType.Trial)
            {
                // The cast truncates toward zero, so 2.9 days remaining shows as 2 and anything
                // under one day shows as 0.
                int daysRemaining = (int)expires.Value.Subtract(DateTime.Now).TotalDays;
                notifications.Add(
                    new Notification(
                        NotificationType.warning,
                        new A($"Warning: Your BuildMaster Trial license will expire in {daysRemaining} day(s).") { Href = BuildMaster.Web.WebApplication.Pages.Administration.Licensing.LicensingOverviewPage.BuildUrl() }
                    )
                );
            }
            else if (expires.HasValue && expires.Value.Subtract(DateTime.Now).TotalDays <= 45)
            {
                int daysRemaining = (int)expires.Value.Subtract(DateTime.Now).TotalDays;
                notifications.Add(
                    new Notification(
                        NotificationType.warning,
                        new A($"Warning: Your BuildMaster license will expire in {daysRemaining} day(s).") { Href = BuildMaster.Web.WebApplication.Pages.Administration.Licensing.LicensingOverviewPage.BuildUrl() }
                    )
                );
            }

            if ((bool?)status.Attribute("ErrorsInLog") == true)
            {
                notifications.Add(
                    new Notification(
                        NotificationType.error,
                        InfoBlock.Error(new A(BuildMaster.WebApplication.Pages.Administration.ErrorLogs.ErrorLogPage.BuildUrl(), "Errors were reported in the error log."))
                    )
                );
            }

            if ((bool?)status.Attribute("BmUpdateReminder") == true && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
            {
                notifications.Add(
                    new Notification(
                        NotificationType.update,
                        InfoBlock.Success(new A(BuildMaster.Web.WebApplication.Pages.Administration.UpdatesPage.BuildUrl(), "There is a newer version of BuildMaster available for download."))
                    )
                );
            }

            // An unparsable value counts as 0 servers in error.
            var serversInError = AH.ParseInt(status.Attribute("ServersInErrorStatus").Value) ?? 0;
            // Clamping to at least 1 prevents division by zero when no servers are reported.
            var totalServers = Math.Max(AH.ParseInt(status.Attribute("TotalServers").Value) ?? 0, 1);
            // Strictly more than half: 3 of 5 (0.6) triggers the warning, 2 of 4 (0.5) does not.
            if (((decimal)serversInError / totalServers) > 0.5M)
            {
                notifications.Add(
                    new Notification(
                        NotificationType.error,
                        InfoBlock.Error(new A(BuildMaster.Web.WebApplication.Pages.Administration.ServiceMonitorPage.BuildUrl(), "More than half of the servers are in an error state, consider restarting the BuildMaster service."))
                    )
                );
            }

            var directory = WebUserContext.CurrentUserDirectory;
            // Each assigned principal name is looked up as a user first, then as a group; an
            // action counts if it is assigned to the current user directly or to a group the user
            // belongs to. The query is lazy, so Any below stops at the first match.
            var manualActions = status.Descendants("ManualAction")
                .Select(a => (string)a.Attribute("AssignedTo_Principal_Name"))
                .Select(principal =>
                    directory.TryGetUser(principal) ?? (IUserDirectoryPrincipal)directory.TryGetGroup(principal)
                )
                .Where(p =>
                    ((p as IUserDirectoryUser)?.Equals(WebUserContext.UserInfo) == true) ||
                    WebUserContext.UserInfo.IsMemberOfGroup((p as IUserDirectoryGroup)?.Name)
                );

            if (manualActions.Any())
            {
                notifications.Add(new Notification(NotificationType.task, InfoBlock.Pending(
                    new A(BuildMaster.Web.WebApplication.Pages.Users.OpenTasksPage.BuildUrl(), "A manual task requires your attention.")
                )));
            }

            // The int casts require ExecutionId and ApplicationId on every Execution element,
            // while ReleaseName may be absent and becomes null. Only deployments the user may
            // perform on that application are kept.
            var activeDeployments = status.Descendants("Execution")
                .Select(e => new
                {
                    ExecutionId = (int)e.Attribute("ExecutionId"),
                    ApplicationId = (int)e.Attribute("ApplicationId"),
                    ApplicationName = (string)e.Attribute("ApplicationName"),
                    ReleaseName = e.Attribute("ReleaseName")?.Value,
                    PipelineStageName = (string)e.Attribute("PipelineStageName")
                })
                .Where(e => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_DeployRelease, applicationId: e.ApplicationId))
                .ToList();

            if (activeDeployments.Count > 0)
            {
                Privobex.Web.Controls.ISimpleControl status2;
                // One deployment links straight to its execution page, two or three are listed as
                // separate links, and four or more collapse into a count linking to the overview
                // page.
                if (activeDeployments.Count == 1)
                {
                    var d = activeDeployments[0];
                    status2 = new Privobex.Web.Controls.SimpleHtml.A(
                        BuildMaster.Web.WebApplication.Pages.Executions.ExecutionInProgressPage.BuildUrl(d.ExecutionId),
                        $"Deploying {d.ApplicationName} {d.ReleaseName} to {d.PipelineStageName}..."
                    );
                }
                else if (activeDeployments.Count <= 3)
                {
                    var links = activeDeployments
                        .Select(e => new { e, message = $"{e.ApplicationName} {e.ReleaseName} to {e.PipelineStageName}..." })
                        .Select(a => new { a, href = BuildMaster.Web.WebApplication.Pages.Executions.ExecutionInProgressPage.BuildUrl(a.e.ExecutionId) })
                        .Select(a => new Privobex.Web.Controls.SimpleHtml.A(a.href, a.a.message));

                    // The separator factory produces a fresh "; " literal between each adjacent
                    // pair of links, e.g. two links render as "Deploying: A; B".
                    var joined = Privobex.Web.Controls.AhControls.Interleave(links, () => new Privobex.Web.Controls.LiteralHtml("; "));
                    status2 = new Privobex.Web.Controls.SimplePageControl("Deploying: ", joined);
                }
                else
                {
                    status2 = new Privobex.Web.Controls.SimpleHtml.A(
                        BuildMaster.Web.WebApplication.Pages.BuildMasterOverviewPage.BuildUrl(),
                        $"{activeDeployments.Count} deployments in progress..."
                    );
                }

                notifications.Add(new Notification(NotificationType.execution, InfoBlock.Executing(status2)));
            }

            // The wording depends on whether executions are held back while the restart is
            // pending.
            if (BuildMasterConfig.Service.RestartRequested)
            {
                notifications.Add(new Notification(NotificationType.task, InfoBlock.Pending(
                    new A(Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServiceMonitorPage.BuildUrl(), BuildMasterConfig.Service.DelayExecutionsWhenRestartRequested ? "The BuildMaster Service is awaiting a manual restart. No executions will begin in this state." : "The BuildMaster Service must be restarted.")
                )));
            }

            if (BuildMasterConfig.Web.RestartRequested)
            {
                notifications.Add(new Notification(NotificationType.task, InfoBlock.Pending(
                    new A(Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServiceMonitorPage.BuildUrl(), "The BuildMaster Web Application must be restarted.")
                )));
            }

            // The order in which notifications were added is the order in which they render.
            return notifications;
        }

        private static async Task<XElement> GetAlertsAsync()
        {
            // The stored procedure returns XML text; only its root element is used by the callers.
            var alertsData = await DB.BuildMaster_GetAlertsAsync(null);
            return XDocument.Parse(alertsData).Root;
        }

        /// <summary>
        /// A Div marked with the "content" class and wrapped in an outer div whose CSS classes
        /// include the notification type, so the stylesheet can colour each kind differently.
        /// </summary>
        private sealed class Notification : Privobex.Web.Controls.SimpleHtml.Div
        {
            public Notification(NotificationType type, object content) : base(content)
            {
                this.Type = type;
                this.Classes.Add("content");
            }
            /// <summary>
            /// The params overload lets several content pieces share one notification.
            /// </summary>
            public Notification(NotificationType type, params object[] content) : base(content)
            {
                this.Type = type;
                this.Classes.Add("content");
            }
            public NotificationType Type { get; set; }
            protected override void WriteHtml(SlimHtmlTextWriter writer)
            {
                // The enum value is interpolated by name, so the lowercase member names become the
                // CSS class directly.
                writer.WriteLine($"<div class=\"content-container notification-bar {this.Type}\">");
                base.WriteHtml(writer);
                writer.WriteLine("</div>");
            }
        }

        /// <summary>
        /// Member names are emitted verbatim as CSS classes; renaming one changes the class the
        /// page receives.
        /// </summary>
        private enum NotificationType
        {
            error,
            warning,
            update,
            status,
            task,
            execution
        }
    }
}
