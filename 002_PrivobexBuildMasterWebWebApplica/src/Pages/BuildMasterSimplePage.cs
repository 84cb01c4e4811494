/*
 * Base class for the simple pages, adding shared head tags, client resources, dark-mode styling,
 * version text and header controls, and offering URL builders to derived pages. InitializeAsync
 * builds child controls first, using the async override when it returns a task and the synchronous
 * one otherwise, then runs the base initialization. The URL helpers pass through to
 * HttpArgumentProvider, and the ApplicationId overloads prefix an application path segment unless
 * the id is global. The current-user control is one shared instance that reads the user each time
 * it renders.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.BuildMaster.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;


#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    internal abstract class BuildMasterSimplePage : SimplePageBase
    {
        /// <summary>
        /// Read once from the assembly's informational version attribute, and null when that
        /// attribute is absent. PublicationOnly lets concurrent first readers each run the factory
        /// while one result is kept.
        /// </summary>
        private static readonly Lazy<string?> productVersion = new( 
            () => typeof(BuildMasterSimplePage).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            LazyThreadSafetyMode.PublicationOnly
        );

        /// <summary>
        /// Added in the constructor, so every derived page carries the favicon and viewport tags
        /// before its own content is built.
        /// </summary>
        protected BuildMasterSimplePage()
        {
            this.HeadContent.AddLiteral("<link rel=\"icon\" type=\"image/x-icon\" href=\"/Resources/Images/favicon.ico\" />");
            this.HeadContent.AddLiteral(" <meta name=\"viewport\" content=\"width=device-width, initial-scale = 1.0\"/> ");
        }

        public UserContext User => UserContext.Current;

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();

            // Navigation script and header-tab styles are included only on non-modal pages. The
            // main stylesheet is always included, and the dark-mode sheet is added after it only
            // when the user's setting is on.
            if (!this.IsModal())
            {
                this.IncludeClientResource(WebResources.inedobm_appnav2);
                this.IncludeClientResource(new StylesheetResource(typeof(WebResources).Assembly, "/Controls/CoreLayout/HeaderApplicationTab.cs.css"));
            }

            this.IncludeClientResource(WebResources.buildmaster_css);
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(WebResources.buildmaster_darkmode_css);
            }
        }

        public override bool IsDarkModeEnabled => BuildMaster.Users.UserConfig.DarkMode;

        protected override string PageLanguage => "en";

        /// <summary>
        /// A derived page overrides either CreateChildControlsAsync or CreateChildControls. The
        /// async default returns null, which routes control to the synchronous method. If both are
        /// overridden, only the async one runs, and controls always exist before
        /// base.InitializeAsync.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            var childTask = this.CreateChildControlsAsync();
            if (childTask != null)
                await childTask;
            else
                this.CreateChildControls();

            await base.InitializeAsync();
        }

        protected virtual void CreateChildControls() { }
        /// <summary>
        /// Returns null despite the non-nullable return type; InitializeAsync treats that null as
        /// meaning the override is absent.
        /// </summary>
        protected virtual Task CreateChildControlsAsync() => null!;

        protected override string? GetProductVersionText() => AH.CoalesceString(productVersion.Value, base.GetProductVersionText());

        /// <summary>Returns the notification bar of the page.</summary>
        public sealed override ISimpleControl GetNotificationBar() => new NotificationBar();

        /// <summary>Returns the navigation bar of the page.</summary>
        public sealed override ISimpleControl GetNavigationBar() => new TopNavigationBar(this.Context);

        /// <summary>Returns a control showing the current user.</summary>
        public override ISimpleControl GetCurrentUserControl()
        {
            // The same stateless instance serves every page and request, because it looks up the
            // user only when writing HTML.
            return CurrentUserControl.Instance;
        }

        /// <summary>
        /// These overloads, up to four arguments plus the params form, pass straight to
        /// HttpArgumentProvider.BuildUrl. The new() constraint limits TPage to page types with a
        /// parameterless constructor.
        /// </summary>
        protected static string BuildUrlBase<TPage>() where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>();
        }
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg) where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg);
        }
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2) where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2);
        }
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2, KeyValuePair<string, object?> arg3) where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3);
        }
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2, KeyValuePair<string, object?> arg3, KeyValuePair<string, object?> arg4) where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3, arg4);
        }
        protected static string BuildUrlBase<TPage>(params KeyValuePair<string, object?>[] args) where TPage : BuildMasterSimplePage, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(args);
        }

        /// <summary>
        /// A global id gives an empty prefix, so the page URL is used as is. Id 7 gives
        /// "/applications/7", which is prepended, for example, to the handler's URL.
        /// </summary>
        private static string GetApplicationSlug(ApplicationId applicationId)
        {
            if (applicationId.IsGlobal)
                return string.Empty;
            else
                return $"/applications/{applicationId.Id}";
        }

        /// <summary>
        /// These overloads take handler types rather than pages, and each builds the same URL as
        /// the plain forms with the application segment in front.
        /// </summary>
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId) where TPage : IApplicationHandler, new()
        {
            return GetApplicationSlug(applicationId) + HttpArgumentProvider.BuildUrl<TPage>();
        }
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId, KeyValuePair<string, object?> arg) where TPage : IApplicationHandler, new()
        {
            return GetApplicationSlug(applicationId) + HttpArgumentProvider.BuildUrl<TPage>(arg);
        }
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId, KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2) where TPage : IApplicationHandler, new()
        {
            return GetApplicationSlug(applicationId) + HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2);
        }
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId, KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2, KeyValuePair<string, object?> arg3) where TPage : IApplicationHandler, new()
        {
            return GetApplicationSlug(applicationId) + HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3);
        }
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId, KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2, KeyValuePair<string, object?> arg3, KeyValuePair<string, object?> arg4) where TPage : IApplicationHandler, new()
        {
            return GetApplicationSlug(applicationId) + HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3, arg4);
        }
        protected static string BuildUrlBase<TPage>(ApplicationId applicationId, params KeyValuePair<string, object?>[] args) where TPage : IApplicationHandler, new()
        {
            return GetApplicationSlug(applicationId) + HttpArgumentProvider.BuildUrl<TPage>(args);
        }

        private sealed class CurrentUserControl : ISimpleControl
        {
            public static readonly CurrentUserControl Instance = new CurrentUserControl();

            private CurrentUserControl()
            {
            }

            /// <summary>
            /// Prefers the display name, with the user name shown as "ID: ..." in a tooltip.
            /// Otherwise it uses the user name, and it writes "Not logged in" when there is no user
            /// or both names are empty. Names are HTML-encoded before writing.
            /// </summary>
            public void WriteHtml(SlimHtmlTextWriter writer)
            {
                writer.Write("&nbsp;&bull; ");

                var user = WebUserContext.UserInfo;
                var username = user?.Name;
                var displayName = user?.DisplayName;

                if (!string.IsNullOrEmpty(displayName))
                {
                    writer.Write(string.Format("<span title=\"ID: {0}\">{1}</span>", HttpUtility.HtmlAttributeEncode(username), HttpUtility.HtmlEncode(displayName)));
                }
                else if (!string.IsNullOrEmpty(username))
                {
                    writer.Write("Logged in as: " + HttpUtility.HtmlEncode(username));
                }
                else
                {
                    writer.Write("Not logged in");
                }
            }
        }
    }
}
