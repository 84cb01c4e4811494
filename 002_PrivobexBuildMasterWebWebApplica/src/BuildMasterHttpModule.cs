/*
 * Runs the web application's request pipeline on top of a shared base module that calls these
 * overrides at each stage. On the first request it sets process-wide configuration, registers the
 * dynamic URL handlers and starts a background loop that re-registers this web node. Each request
 * then passes through BeginRequestAsync (metrics), AuthorizeRequestAsync (user lookup and
 * named-user record), PostMapRequestHandlerAsync (privilege and license checks that can swap the
 * handler for a redirect) and EndRequestAsync. ErrorAsync turns failures into redirects,
 * plain-text output or an error page. Users are cached in the ASP.NET cache, and per-request state
 * travels in HttpContext.Items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Gibraltar.Agent.Metrics;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.PlanExecuter;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.DP;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Pages.Error;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Wrappers;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication
{
    internal sealed class BuildMasterHttpModule : PrivobexHttpModule
    {
        /// <summary>
        /// Extracts an ApplicationId from the URL following this schema:
        /// /applications/{ApplicationGroupId}/{RestOfUrl}
        /// </summary>
        public static readonly Regex ApplicationIdRegex = new Regex(@"^/applications/(?<1>[0-9]+)(?<2>.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// This is the assembly's last write time, read from disk once, on first use. It is the
        /// cache validator for the /pages and /controls responses built in
        /// ConfigureDyanmicHttpHandling.
        /// </summary>
        private static readonly Lazy<DateTime> assemblyLastWriteTime = new Lazy<DateTime>(() => File.GetLastWriteTime(typeof(BuildMasterHttpModule).Assembly.Location));

        /// <summary>
        /// The base module reads this to decide whether GetIntegratedAuthenticationUserName is
        /// consulted.
        /// </summary>
        protected override bool IntegratedAuthenticationEnabled => BuildMasterConfig.Web.IntegratedAuthenticationEnabled;

        /// <summary>
        /// Holds one request's timing and outcome. It is created in BeginRequestAsync, stored in
        /// HttpContext.Items under Key, and filled in and written in EndRequestAsync.
        /// </summary>
        [EventMetric("Privobex", "Web", "Request")]
        private sealed class RequestEventMetric
        {
            /// <summary>
            /// The type object serves as the Items key, so it cannot collide with string keys.
            /// </summary>
            public static readonly Type Key = typeof(RequestEventMetric);
            /// <summary>
            /// Starts when the request begins, since the metric is constructed in
            /// BeginRequestAsync.
            /// </summary>
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();

            public RequestEventMetric(string url)
            {
                this.Url = url;
            }

            [EventMetricValue("StartTime", SummaryFunction.Count, null, Caption = "Start Time")]
            public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;
            [EventMetricValue("Url", SummaryFunction.Count, null, Caption = "URL")]
            public string Url { get; }
            [EventMetricValue("Handler", SummaryFunction.Count, null)]
            public string Handler { get; set; }
            [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
            public TimeSpan Duration => this.stopwatch.Elapsed;
            [EventMetricValue("Exception", SummaryFunction.Count, null)]
            public Exception Exception { get; set; }
            [EventMetricValue("StatusCode", SummaryFunction.Count, null, Caption = "HTTP Status Code")]
            public int StatusCode { get; set; }
        }

        /// <summary>
        /// Lazy makes sure the auto-activation task is created at most once per process, however
        /// many requests find the activation code invalid.
        /// </summary>
        private static readonly Lazy<Task> AutoActivateTask = new Lazy<Task>(() => Task.Run(LicensingInformation.AutoActivateOnceAsync));

        /// <summary>
        /// Runs once before the first request is processed. Later steps depend on earlier ones: the
        /// extension paths are set before the handlers are registered and before waiting on
        /// extension initialization.
        /// </summary>
        protected override async Task BeginFirstRequestAsync(HttpApplication app)
        {
            PrivobexLib.ApplicationName = "BuildMaster";
            PrivobexLib.ApplicationVersion = typeof(BuildMasterConfig).Assembly.GetName().Version;

            // ensure TLS 1.2 is available and enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            SharedConfig.Initialize();
            EncryptionKey.PreferMachineKey = false;
            BuildMasterConfig.Web.RestartRequested = false;

            // resume Loupe since it is paused while DL2 is installing
            if (!Loupe.Enabled && BuildMasterConfig.Diagnostics.CeipEnabled == 1)
                Loupe.Enable("BuildMaster", "Web", typeof(BuildMasterConfig).Assembly.GetName().Version);

            // Adding the messenger at this point lets errors logged during the remaining startup
            // steps reach it.
            Logger.TryAddMessenger<DatabaseErrorMessenger>();

            Extensibility.ExtensionsManager.SetEnvironmentConfiguration(BuildMasterConfig.Extensions.ExtensionsPath, BuildMasterConfig.Extensions.CommonCachePath, BuildMasterConfig.Extensions.BuiltInExtensionsPath);
            ConfigureProxy();
            ConfigureDyanmicHttpHandling();
            BuildMasterApiKeySecuredHandler.Initialize();
            // ASP.NET runs this outside the request and passes a token that is signalled when the
            // application shuts down. That token ends the loop in RegisterWebNodeAsync.
            HostingEnvironment.QueueBackgroundWorkItem(RegisterWebNodeAsync);

            // add SDK extensions
            BuildMasterSdkConfig.Initialize();

            // Failures while waiting are swallowed, so the plan validator is still initialized and
            // the first request proceeds even when an extension fails to load.
            try
            {
                await Extensibility.ExtensionsManager.WaitForInitializationAsync();
            }
            catch
            {
            }

            GlobalBuildMasterPlanValidator.Initialize();
        }

        /// <summary>
        /// A null result means no integrated user name applies. That happens when the handler type,
        /// or the type declaring a delegating handler's method, carries
        /// SkipIntegratedAuthenticationAttribute. Otherwise the logon user is resolved against the
        /// current user directory, and the result is also null when the directory does not
        /// recognize it.
        /// </summary>
        protected override string GetIntegratedAuthenticationUserName(HttpApplication app, string logonUser)
        {
            var skipAttribute = app.Context?.Handler?.GetType().GetCustomAttribute<SkipIntegratedAuthenticationAttribute>();
            if (skipAttribute != null || (app.Context?.Handler is IDelegatingHttpHandler ph && ph.Method?.DeclaringType.GetCustomAttribute<SkipIntegratedAuthenticationAttribute>() != null))
                return null;

            return WebUserContext.CurrentUserDirectory.TryParseLogonUser(logonUser)?.Name;
        }

        /// <summary>
        /// Paths from SkipAuthentication bypass this step entirely. For all others the user is
        /// resolved (falling back to the anonymous user) and stored both in WebUserContext and in
        /// Items for later stages.
        /// </summary>
        protected override Task AuthorizeRequestAsync(HttpApplication app)
        {
            if (SkipAuthentication(app.Context.Request.Url.AbsolutePath))
                return Complete;

            // Only attempt to load the user from cache if they are authenticated
            IUserDirectoryUser user = LoadUserFromCache(app);

            if (user == null)
                throw new SecurityException($"User {app.Context.User.Identity.Name} not found in directory {WebUserContext.CurrentUserDirectory.GetDescription()}.");

            WebUserContext.SetUser(user);
            app.Context.Items["BuildMasterUserInfo"] = user;

            if (!WebUserContext.HasPrivileges())
            {
                // Passing true ends the response right away, so nothing after this runs for the
                // request.
                app.Context.Response.Redirect(LogInPage.BuildUrl(true), true);
                return Complete;
            }

            // Only named users are recorded. The anonymous user is compared by reference to the
            // directory's single instance.
            if (!ReferenceEquals(user, UserDirectory.AnonymousUser))
            {
                var namedUser = DB.Context.Default.Security_GetNamedUser(user.Name, YNIndicator.Yes);
                if (namedUser == null)
                {
                    // If no named-user record exists and the license key has no MaxFullUsers value
                    // (or there is no key), the request continues without adding one. When a limit
                    // is set, the user is recorded.
                    int? maxFullUsers = LicensingInformation.Current.LicenseKey?.MaxFullUsers;
                    if (!maxFullUsers.HasValue)
                        return Complete;

                    DB.Context.Default.Security_AddNamedUser(user.Name);
                }
            }

            return Complete;
        }

        /// <summary>
        /// Every test is a case-insensitive prefix match, so "/health" also lets "/health-status"
        /// through, and "/API/x" matches "/api/". ValidateSecuredTasks uses the same list to skip
        /// task checks.
        /// </summary>
        private static bool SkipAuthentication(string url)
        {
            // Ideally, custom auth handling would be expressed as an attribute on the handler or page, but
            // this is more efficient and lighter weight.
            return url.StartsWith("/log-in", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/log-off", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/Errors/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/Resources/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/Pages/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/Controls/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/favicon.ico", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/TriggerBuild.ashx", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/trigger-build", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/Api.asmx", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/health", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/debug/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/0x44/BuildMaster.WebApplication/Privobex.BuildMaster.Web.WebApplication.Pages.LogInPage/LogIn", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/administration/security/built-in/change-password-login", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing handler becomes a 404 error page, logged at Debug level, and skips argument
        /// binding and all validation. Otherwise arguments are bound first, then privileges are
        /// checked, then the license. The license check reads the current handler, so it sees any
        /// redirect the privilege step set.
        /// </summary>
        protected override Task PostMapRequestHandlerAsync(HttpApplication app)
        {
            var handler = app.Context.Handler;
            try
            {
                if (handler == null)
                {
                    app.Context.Handler = new ErrorPage(new WebError(HttpStatusCode.NotFound, "Not Found", new Exception("There is no page or resource at the URL you requested: " + app.Request.Url.AbsolutePath)));
                    Logger.Log(MessageLevel.Debug, "An \"HTTP 404 Not Found\" occurred in the web application", "HTTP",
                        $"URL: {app.Context.Request.Url}\r\n" +
                        $"User: {AH.CoalesceString(app.Context.User?.Identity?.Name, "(unknown)")}\r\n" +
                        $"User Agent: {AH.CoalesceString(app.Context.Request.UserAgent, "(unknown)")}");

                    return Complete;
                }

                HttpArgumentProvider.InitializeArguments(handler, app.Context);
                ValidatePrivilegesAndRedirectIfInvalid(app, handler);
                ValidateLicenseAndRedirectIfInvalid(app);

                return base.PostMapRequestHandlerAsync(app);
            }
            finally
            {
                // This is in finally, so the wrap runs even when validation throws. Any async
                // handler left in the context at this point, including a replacement, is wrapped.
                if (app.Context.Handler is IHttpAsyncHandler ah)
                    app.Context.Handler = new AsyncHandlerWrapper(ah);
            }
        }

        /// <summary>
        /// Handlers that implement IPrivilegesValidator do their own checks; all other handlers are
        /// checked by attribute. A denial is turned into a log-in redirect only for anonymous
        /// users. For a signed-in user it propagates to ErrorAsync, which renders a 403 page.
        /// </summary>
        private static void ValidatePrivilegesAndRedirectIfInvalid(HttpApplication app, IHttpHandler handler)
        {
            try
            {
                if (handler is IPrivilegesValidator v)
                    v.ValidatePrivileges();
                else
                    ValidateSecuredTasks(app, handler);
            }
            catch (SecuredTaskDeniedException) when (WebUserContext.IsAnonymous)
            {
                app.Context.Handler = new RedirectHandler(LogInPage.BuildUrl(true), false).GetHttpHandler(new GetHandlerParams(app.Context));
            }
        }

        /// <summary>
        /// The rules: attributes on a delegating handler's method take precedence, and its
        /// declaring type's attributes are used only when the method has none. A handler with no
        /// SecuredTaskRequiredAttribute is not checked at all. Every listed task must pass.
        /// </summary>
        private static void ValidateSecuredTasks(HttpApplication app, IHttpHandler handler)
        {
            // don't worry about validating tasks requested in anonymous user mode
            if (SkipAuthentication(app.Context.Request.Url.AbsolutePath))
                return;

            IEnumerable<SecuredTaskRequiredAttribute> requiredTasks;
            if (handler is IDelegatingHttpHandler delegatingHttpHandler)
            {
                var m = delegatingHttpHandler.Method;
                if (m.GetCustomAttribute<ForceManualTaskValidationAttribute>() != null)
                {
                    // This URL will be manually validated for invariants (for overloaded GET/POST methods for instance)
                    return;
                }
                requiredTasks = m.GetCustomAttributes<SecuredTaskRequiredAttribute>();
                if (!requiredTasks.Any())
                {
                    requiredTasks = m.DeclaringType.GetCustomAttributes<SecuredTaskRequiredAttribute>();
                }
                foreach (var t in requiredTasks)
                {
                    // The query string takes precedence. Example: "?environmentId=3" gives 3
                    // whatever the form holds. When the query value is absent, the form field is
                    // used. Delegating handlers pass no application id.
                    var envId = AH.ParseInt(app.Context.Request.QueryString["environmentId"]) ?? AH.ParseInt(app.Context.Request.Form["environmentId"]);
                    WebUserContext.ValidatePrivileges((BuildMasterSecuredTask)t.Task, environmentId: envId);
                }
            }
            else
            {
                requiredTasks = handler.GetType().GetCustomAttributes<SecuredTaskRequiredAttribute>();
                // The first of these interfaces the handler implements supplies the application
                // id; 0 is used when it implements none. The environment id also falls back to 0.
                int appId = (handler as ISecuredByApplicationShim)?.ApplicationId ?? (handler as ISecuredByApplication)?.ApplicationId.Id ?? (handler as IApplicationHandler)?.ApplicationId.Id ?? 0;
                int envId = (handler as ISecuredByEnvironment)?.EnvironmentId ?? 0;

                foreach (var t in requiredTasks)
                    WebUserContext.ValidatePrivileges((BuildMasterSecuredTask)t.Task, applicationId: appId, environmentId: envId);
            }
        }

        /// <summary>
        /// Static assets and missing handlers or redirects skip the check. Note that "/pages" and
        /// "/controls" are bare prefixes here, so "/pages-x" is skipped too. Any LicensingException
        /// caught below replaces the handler with a redirect to the licensing overview.
        /// </summary>
        private static void ValidateLicenseAndRedirectIfInvalid(HttpApplication app)
        {
            string path = app.Context.Request.Url.AbsolutePath;
            if (path.EndsWith("/favicon.ico", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/resources/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/pages", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/controls", StringComparison.OrdinalIgnoreCase))
                return;

            var handler = app.Context.Handler;
            if (handler == null)
                return;

            if (handler is RedirectHandler)
                return;

            if (handler is System.Web.Handlers.AssemblyResourceLoader)
                return;

            // A license is required by default. ILicenseable can turn that off, and
            // LicenseNotRequiredAttribute turns it off regardless of what ILicenseable reports.
            bool licenseRequired = (handler as ILicenseable)?.LicenseRequired ?? true;
            if (handler.GetType().IsDefined(typeof(LicenseNotRequiredAttribute)))
                licenseRequired = false;

            if (licenseRequired)
            {
                try
                {
                    var license = LicensingInformation.Current;
                    if (!license.IsLicenseKeyValid || license.IsLicenseKeyExpired)
                        throw new LicensingException(license.LicenseKeyStatusDescription);

                    if (!license.IsActivationCodeValid)
                    {
                        try
                        {
                            // The activation task is started but not awaited. The state re-read
                            // below therefore reflects whatever activation has completed so far,
                            // possibly from an earlier request.
                            _ = AutoActivateTask.Value;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(MessageLevel.Error, "Unable to auto-activate license. Error was: " + ex.Message, "Activation", ex.StackTrace, ex);
                        }

                        license = LicensingInformation.Current;
                    }

                    // A missing activation is tolerated while the grace period lasts.
                    if (!license.IsActivationCodeValid && !license.InActivationGracePeriod)
                        throw new ActivationException(license.ActivationCodeStatusDescription);

                    LicensingInformation.ValidateCompliance();
                }
                catch (LicensingException)
                {
                    app.Context.Handler = new RedirectHandler(LicensingOverviewPage.BuildUrl(), false).GetHttpHandler(new GetHandlerParams(app.Context));
                }
            }
        }

        /// <summary>
        /// The metric is created only when metrics are enabled at the start of the request.
        /// EndRequestAsync writes it only if it is found in Items.
        /// </summary>
        protected override Task BeginRequestAsync(HttpApplication app)
        {
            if (Loupe.Enabled)
                app.Context.Items[RequestEventMetric.Key] = new RequestEventMetric(app.Context.Request.Url.AbsolutePath);

            // the TaskDialogs in some tasks require that IE not run in compatibility mode.
            if (!string.IsNullOrEmpty(app.Request.UserAgent) && app.Request.UserAgent.Contains("Trident"))
                app.Response.AddHeader("X-UA-Compatible", "IE=edge");

            return PrivobexLib.CompletedTask;
        }

        protected override Task EndRequestAsync(HttpApplication app)
        {
            if (Loupe.Enabled)
            {
                // If metrics were enabled during the request, no metric was stored at its start,
                // so the type test fails and nothing is written.
                if (app.Context.Items[RequestEventMetric.Key] is RequestEventMetric m)
                {
                    m.StatusCode = app.Context.Response.StatusCode;
                    m.Exception = app.Context.Error;

                    EventMetric.Write(m);
                }
            }

            return base.EndRequestAsync(app);
        }

        /// <summary>
        /// The first three checks match the error exactly as raised, before the unwrapping below,
        /// and redirect to a dedicated page. The remaining errors are unwrapped, logged, and then
        /// written as text or rendered as an error page.
        /// </summary>
        protected override async Task ErrorAsync(HttpApplication app)
        {
            Exception e = app.Context.Error;
            if (e == null)
                return;

            if (e is UserDirectoryLoadException ex1)
            {
                app.Context.Response.Redirect(UserDirectoryErrorPage.BuildUrl(ex1.Id, ex1.Name));
                return;
            }
            else if (e is UserNotFoundException ex2)
            {
                app.Context.Response.Redirect(UserNotFoundErrorPage.BuildUrl(ex2.UserName, ex2.DirectoryName));
                return;
            }
            else if (e is LicensingException)
            {
                app.Context.Response.Redirect(LicensingOverviewPage.BuildUrl());
                return;
            }

            // Each wrapper type is peeled off at most once, in this order. Example:
            // HttpUnhandledException(TargetInvocationException(X)) becomes X.
            e = (e as HttpUnhandledException)?.InnerException ?? e;
            e = (e as TargetInvocationException)?.InnerException ?? e;

            LogHttpException(MessageLevel.Error, app, e);

            if (e is Controls.DP.DpException)
            {
                try
                {
                    // If the response can no longer be cleared, the method returns and leaves the
                    // error in place for default handling.
                    app.Response.Clear();
                }
                catch
                {
                    return;
                }

                // Clearing the error stops ASP.NET's own error page, and TrySkipIisCustomErrors
                // keeps IIS from replacing the text body.
                app.Context.Server.ClearError();
                app.Context.Response.TrySkipIisCustomErrors = true;
                WriteTextException(app.Context.Response, e);
            }
            else if (ShouldWriteExceptionAsText(app.Context.Handler))
            {
                try
                {
                    app.Response.Clear();
                }
                catch
                {
                    return;
                }

                app.Context.Server.ClearError();
                app.Context.Response.TrySkipIisCustomErrors = true;
                WriteTextException(app.Context.Response, e);
            }
            else
            {
                WebError error = null;

                // A denied task always gets a 403 page. Any other error gets a page only when the
                // custom error page is enabled. Otherwise error stays null, and the error is left
                // to standard handling.
                if (e is SecuredTaskDeniedException)
                {
                    error = new WebError(HttpStatusCode.Forbidden, "Unauthorized Request", new Exception("You are not authorized for the requested task.", e));
                }
                else if (BuildMasterConfig.Web.CustomErrorPageEnabled)
                {
                    // Example: HttpException with code 404 becomes a 404 page carrying that
                    // exception's message. A SecurityException becomes 403, and anything else
                    // becomes 500.
                    error = (e as SecurityException) != null
                        ? new WebError(HttpStatusCode.Forbidden, "Unauthorized Request", new Exception("You are not authorized for the requested task.", e))
                        : (e as HttpException) is HttpException httpEx
                            ? new WebError((HttpStatusCode)httpEx.GetHttpCode(), httpEx.Message, e)
                            : new WebError(HttpStatusCode.InternalServerError, "Server Error", e);
                }

                if (error != null)
                {
                    app.Context.Server.ClearError();
                    app.Context.Response.TrySkipIisCustomErrors = true;

                    try
                    {
                        app.Response.Clear();
                        var handler = new ErrorPage(error);
                        await handler.ProcessRequestAsync(app.Context).ConfigureAwait(false);
                    }
                    catch
                    {
                        var key = WebErrorCache.Add(error);
                        app.Response.Redirect(ErrorPage.BuildUrl(key));
                    }
                }
            }
        }

        /// <summary>
        /// A failure is logged and not rethrown, so startup continues with whatever default proxy
        /// was already set.
        /// </summary>
        private static void ConfigureProxy()
        {
            try
            {
                Logger.Debug("Setting proxy configuration...");

                WebRequest.DefaultWebProxy = BuildMasterConfig.Proxy.CreateFromConfig();
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Error, "Error configuring proxy: " + ex.Message, "Proxy", ex.ToString(), ex);
            }
        }

        /// <summary>
        /// Registers the assemblies that are searched for delegate-based handlers, then the URL
        /// handlers. Each predicate receives the request URL. Comparisons with an explicit
        /// OrdinalIgnoreCase are case-insensitive, and the others are case-sensitive.
        /// </summary>
        private static void ConfigureDyanmicHttpHandling()
        {
            DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(BuildMasterHttpModule).Assembly);
            DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(BuildMasterSdkConfig).Assembly);
            DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(Privobex.SDK).Assembly);
            DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(BuildTriggerMonitor).Assembly);

            DynamicHttpHandling.AddHandler(new SimpleHandlers.MappedResourceHandler());
            DynamicHttpHandling.AddHandler(new PageFree.BuildMasterPageFreeHandler(typeof(BuildMasterHttpModule).Assembly));
            DynamicHttpHandling.AddHandler(new Privobex.Web.PageFree.PageFreeHandler(typeof(BuildMasterHttpModule).Assembly));
            DynamicHttpHandling.AddHandler(new DpEndPointHandler(typeof(BuildMasterHttpModule).Assembly));

            // Exact match only: "/favicon.ico?x" or "/FAVICON.ICO" does not take this route.
            DynamicHttpHandling.AddHandler(args => args.Url == "/favicon.ico", new RedirectHandler("/Resources/Images/favicon.ico", true));

            // source maps shouldn't be available
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/resources/PrivobexLib", StringComparison.OrdinalIgnoreCase) && args.Url.EndsWith(".js.map"), new Handler(ctx => { }));

            DynamicHttpHandling.AddHandler(
                args => args.Url.StartsWith("/resources/PrivobexLib", StringComparison.OrdinalIgnoreCase),
                new ClientResourceHandler(typeof(Privobex.Web.ClientResources.PrivobexLibWebCR).Assembly, "/resources")
            );
            DynamicHttpHandling.AddHandler(
                args => args.Url.StartsWith("/resources/PrivobexLibWeb", StringComparison.OrdinalIgnoreCase),
                new ClientResourceHandler(typeof(Privobex.Web.ClientResources.PrivobexLibWebCR).Assembly, "/resources")
            );

            DynamicHttpHandling.AddHandler(
                args => args.Url.StartsWith("/resources", StringComparison.OrdinalIgnoreCase) || args.Url.StartsWith("/pages", StringComparison.OrdinalIgnoreCase) || args.Url.StartsWith("/controls", StringComparison.OrdinalIgnoreCase),
                new ClientResourceHandler(typeof(WebResources).Assembly, true)
            );

            // Covers both the literal "+" and its URL-encoded "%2B" form, redirecting each to the
            // artifact download route.
            DynamicHttpHandling.AddHandler(
                args => args.Url.StartsWith("/0x44/BuildMaster/Privobex.BuildMaster.Web.WUtil+Builds/DownloadArtifact")
                    || args.Url.StartsWith("/0x44/BuildMaster/Privobex.BuildMaster.Web.WUtil%2BBuilds/DownloadArtifact"),
                new RedirectHandler("/artifacts/download", true, true)
            );

            DynamicHttpHandling.AddHandler(
                p => p.Url.StartsWith("/pages", StringComparison.OrdinalIgnoreCase) || p.Url.StartsWith("/controls", StringComparison.OrdinalIgnoreCase),
                args => new Handler(ctx =>
                {
                    // The content type comes from the physical path's extension: ".css" gives
                    // text/css, ".js" gives application/javascript, and anything else gives
                    // text/plain.
                    ctx.Response.ContentType = ctx.Request.PhysicalPath.EndsWith(".css") ? "text/css" : (ctx.Request.PhysicalPath.EndsWith(".js") ? "application/javascript" : "text/plain");
                    // The assembly write time is the cache validator. A body is written only when
                    // EnableCaching returns false.
                    if (!ctx.EnableCaching(assemblyLastWriteTime.Value))
                        ctx.Response.Write("/*uninclused*/");

                }).GetHttpHandler(args)
            );
        }

        /// <summary>
        /// Never returns null. A blank or anonymous identity name, or a name the directory does not
        /// know, yields the anonymous user. Found users are cached for one hour with absolute
        /// expiry, so directory changes can take up to an hour to show. Unknown names are not
        /// cached, so each such request queries the directory again.
        /// </summary>
        private static IUserDirectoryUser LoadUserFromCache(HttpApplication app)
        {
            if (string.IsNullOrWhiteSpace(app.Context.User?.Identity?.Name) || app.Context.User.Identity.Name == UserDirectory.AnonymousUser.Name)
                return UserDirectory.AnonymousUser;

            // The key is scoped by identity name, so each signed-in name gets its own entry in the
            // application-wide cache.
            string userCacheKey = "inedobm_userinfo:" + app.Context.User.Identity.Name;

            // Attempt to load the user information from cache
            var user = app.Context.Cache[userCacheKey] as IUserDirectoryUser;
            if (user == null)
            {
                user = WebUserContext.CurrentUserDirectory.TryGetUser(app.Context.User.Identity.Name);
                if (user == null)
                    return UserDirectory.AnonymousUser;

                // The information wasn't in the cache, or was expired, add it/update it
                app.Context.Cache.Add(userCacheKey, user, null, DateTime.UtcNow + TimeSpan.FromHours(1), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }

            return user;
        }
        /// <summary>
        /// Missing referrer, user or user agent are logged as "(not set)" or "(unknown)" rather
        /// than left empty.
        /// </summary>
        private static void LogHttpException(MessageLevel level, HttpApplication app, Exception ex)
        {
            Logger.Log(level, "An error occurred in the web application: " + ex.Message, "HTTP",
                $"URL: {app.Context.Request.Url}\r\n" +
                $"Referrer: {app.Context.Request.UrlReferrer?.ToString() ?? "(not set)"}\r\n" +
                $"User: {AH.CoalesceString(app.Context.User?.Identity?.Name, "(unknown)")}\r\n" +
                $"User Agent: {AH.CoalesceString(app.Context.Request.UserAgent, "(unknown)")}\r\n" +
                $"Stack trace: {ex.StackTrace}"
                , ex);
        }
        /// <summary>
        /// Refreshes the node's web id every five minutes until shutdown, and ignores errors from
        /// each attempt. When the token is signalled, Task.Delay throws outside the try block,
        /// which ends the loop.
        /// </summary>
        private static async Task RegisterWebNodeAsync(CancellationToken stopToken)
        {
            while (!stopToken.IsCancellationRequested)
            {
                try
                {
                    _ = await ClusterNodeConfiguration.GetOrUpdateWebId(true).ConfigureAwait(false);
                }
                catch
                {
                }

                await Task.Delay(TimeSpan.FromMinutes(5), stopToken).ConfigureAwait(false);
            }
        }
    }
}
