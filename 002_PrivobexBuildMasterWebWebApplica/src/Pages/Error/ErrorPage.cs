/*
 * Renders the page shown for a failed request. The error comes either from a cache key passed in
 * the query string or from the instance given to the constructor, and the key wins when both are
 * present. The page then sets the HTTP status, shows the code, title and exception message, and
 * links to the error log.
 */
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Licensing;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Error
{
    [CanonicalUrl("/error")]
    [LicenseNotRequired]
    internal sealed class ErrorPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Only the constructor that takes a WebError sets this. It stays null when the page is
        /// reached by URL, so the cache key is the only source then.
        /// </summary>
        private readonly WebError error;

        [QueryStringArgument(IsOptional = true)]
        public string CachedErrorKey { get; set; }

        public ErrorPage()
        {
        }
        public ErrorPage(WebError error)
        {
            this.error = error;
        }

        public static string BuildUrl(string cachedErrorKey) => HttpArgumentProvider.BuildUrl<ErrorPage>(Arg(nameof(CachedErrorKey), cachedErrorKey));

        protected override void CreateChildControls()
        {
            var error = this.GetErrorInfo();
            // With no error found, the status falls back to 500 and the title to "Unexpected
            // Error", so a null error renders "(500) Unexpected Error" with "-" as the message.
            var statusCode = (int?)error?.StatusCode ?? 500;
            var title = error?.Title ?? "Unexpected Error";

            // Asks IIS not to replace this response with its own custom error page for the status
            // code set next.
            this.Context.Response.TrySkipIisCustomErrors = true;
            this.Context.Response.StatusCode = statusCode;

            this.Title = title;

            this.MainContent.Add(
                new Banner("Unexpected Error"),
                new ContentContainer(
                    new Div(
                        new Div(new H2($"({statusCode}) {title}")),
                        new Div(error?.Exception?.Message ?? "-"),
                        new Div(
                            new P(
                                "For more information, visit the ",
                                new A(ErrorLogPage.BuildUrl(), "Error Log Page"),
                                "."
                            )
                        )
                    )
                    {
                        Class = "error-message-container"
                    }
                )
            );
        }

        private WebError GetErrorInfo()
        {
            // Whatever the cache returns is used as-is, even null, without falling back to the
            // constructor's error.
            if (this.CachedErrorKey != null)
                return WebErrorCache.Get(this.CachedErrorKey);

            return this.error;
        }

        /// <summary>
        /// Intentionally empty, so anyone can reach the error page.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
