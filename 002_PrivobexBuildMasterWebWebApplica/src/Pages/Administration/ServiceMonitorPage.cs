/*
 * Shows the background service's state, its scheduled executers and a live log feed, with controls
 * to start, stop or restart the service. CreateChildControls subscribes to service logs and embeds
 * the returned session ID in the status URL. Each poll of GetServiceStatus therefore fetches log
 * messages for that subscription. Start, stop, restart and run-now requests each go to their own
 * handler, which forwards to BuildMasterServiceMessenger. A link restarts the web application
 * itself. Every Ajax handler repeats the page's admin permission check.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.BuildMaster.Messaging;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration
{
    [PageTitle("Service Status")]
    [CanonicalUrl("/administration/service-status")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    internal sealed class ServiceMonitorPage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ServiceMonitorPage>();
        }

        protected override void CreateChildControls()
        {
            var status = BuildMasterServiceMessenger.GetStatus();
            // A new subscription is made on every render of the page; its ID is the only link
            // between this page instance and the log messages returned by later polls.
            var sessionId = BuildMasterServiceMessenger.SubscribeToServiceLogs();

            // Starts empty; no server-side code here adds content to it.
            var container = new Div { Class = "live-output" };

            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    {"Admin", AdministrationOverviewPage.BuildUrl() },
                    "Service Status"

                },
                new KnockoutContainer(this)
                {
                    EntryPoint = "BmServiceMonitorPage",
                    InputArguments = new
                    {
                        statusJsonUrl = DynamicHttpHandling.GetJavascriptDataUrl((Func<string, object>)GetServiceStatus) + $"?sessionId={Uri.EscapeDataString(sessionId.ToString())}",
                        startUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(StartService),
                        stopUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(StopService),
                        restartUrl = Ajax.GetUrl(RestartService),
                        serviceName = BuildMasterServiceMessenger.ServiceName
                    }
                },
                new ContentContainer(
                    new P(
                        "To restart the web application, ",
                        new ActionHyperLink(ActionHandlerDirective.Create(RestartWebApp), "click here") { RedirectToOnClose = BuildUrl() },
                        "."
                    ),
                    new TitledContainer("Service Output", new StyledTable(new StyledTableRow(container)))
                )
            );
        }

        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
        private static void RestartWebApp()
        {
            // Only starts the shutdown; the hyperlink's RedirectToOnClose sends the browser back
            // to this page afterwards.
            System.Web.Hosting.HostingEnvironment.InitiateShutdown();
        }

        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
        private static async Task<object> GetServiceStatus(string sessionId)
        {
            // Guid.Parse throws for a null or malformed session ID, so such a request fails rather
            // than returning an empty log.
            var id = Guid.Parse(sessionId);
            var messages = BuildMasterServiceMessenger.GetServiceLogMessages(id);
            var status = BuildMasterServiceMessenger.GetStatus();

            // Only the executer query is awaited; the log messages and status were read before it,
            // so the parts of the response are taken at slightly different moments.
            var tasks = await BuildMasterServiceMessenger.GetExecuterStatusAsync();

            // canStart and canStop each need both the matching service status and the messenger's
            // capability flag, so any other status disables both; actionMessage is always null.
            return new
            {
                status = status.ToString(),
                actionMessage = default(string),
                canStart = status == ExtendedServiceStatus.Stopped && BuildMasterServiceMessenger.CanStart,
                canStop = status == ExtendedServiceStatus.Running && BuildMasterServiceMessenger.CanStop,
                executers = from t in tasks
                            select new
                            {
                                // Each executer gets a run-now URL with its escaped name in the
                                // query string, which RunExecuter reads back. A missing run time
                                // shows "never" when formatting yields null.
                                name = t.TaskRunnerName,
                                lastRunTime = WUtil.FormatUtcDateTime(t.LastRunTime?.UtcDateTime) ?? "never",
                                nextRunTime = WUtil.FormatUtcDateTime(t.NextRunTime?.UtcDateTime) ?? "never",
                                runNowUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(RunExecuter) + "?name=" + Uri.EscapeDataString(t.TaskRunnerName),
                                subtasks = from st in t.Subtasks
                                           select new
                                           {
                                               // Durations are measured from the subtask's start to
                                               // the time of this request, so they grow with each
                                               // poll.
                                               action = st.Id,
                                               startTime = WUtil.FormatUtcDateTime(st.StartTime.UtcDateTime),
                                               duration = GetTimeSpanText(DateTime.UtcNow - st.StartTime),
                                               description = st.Description,
                                           }
                            },

                outputEntries = from m in (messages ?? new ServiceLogMessage[0])
                                select new
                                {
                                    // Levels other than the four listed map to an empty severity
                                    // string; a null message array yields no entries at all.
                                    severity = AH.Switch<MessageLevel, string>(m.Level)
                                        .Case(MessageLevel.Debug, "debug")
                                        .Case(MessageLevel.Information, "info")
                                        .Case(MessageLevel.Warning, "warning")
                                        .Case(MessageLevel.Error, "error")
                                        .Default(string.Empty)
                                        .End(),
                                    message = m.Message
                                }
            };
        }

        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
        private static void StartService(System.Web.HttpContext context)
        {
            BuildMasterServiceMessenger.Start();
        }
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
        private static void StopService(System.Web.HttpContext context)
        {
            BuildMasterServiceMessenger.Stop();
        }
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
        private static void RestartService(System.Web.HttpContext context)
        {
            BuildMasterServiceMessenger.RestartService();
        }
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
        private static void RunExecuter(System.Web.HttpContext context)
        {
            // QueryString returns the decoded name, or null when the parameter is missing, and
            // that value is passed on unchanged.
            string name = context.Request.QueryString["name"];
            BuildMasterServiceMessenger.RunExecuter(name);
        }

        private static string GetTimeSpanText(TimeSpan timeSpan)
        {
            // Example: 125.5 seconds gives 125.5 / 60 ≈ 2.09, printed as "2", and 125.5 % 60 =
            // 5.5, so the text is "2min 5.50s".
            var totalSeconds = timeSpan.TotalMilliseconds / 1000;
            return string.Format("{0:0}min {1:0.00}s", totalSeconds / 60, totalSeconds % 60);
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new JavascriptResource("/pages/administration/servicemonitorpage.cs.js"));
        }
    }
}
