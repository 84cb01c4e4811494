/*
 * Builds the "Create New Application" page, which offers fixed Blank and Clone choices and, below
 * them, a template section. That section is an info box when no Templates package source is
 * configured, or an AJAX-rendered template list when one is. An AJAX method proxies template icon
 * images from the templates feed's server, forwarding conditional-request headers and capping how
 * many downloads run at once. A nested modal page takes a chosen template package, asks for an
 * application name and raft, queues an "Import Application" manual execution, and sends the user
 * to that execution's progress page.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [CanonicalUrl("/administration/applications/create62")]
    [PageTitle("Create New Application")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplicationsAndGroups)]
    internal sealed partial class CreateNewApplicationPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Shared by every request: it allows at most five icon downloads in flight, and later
        /// callers wait asynchronously for a free slot.
        /// </summary>
        private static readonly SemaphoreSlim DownloadPackageIcon_semaphore = new SemaphoreSlim(5, 5);

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateNewApplicationPage>();
        protected override async Task CreateChildControlsAsync()
        {
            ISimpleControl templatesRenderer;

            // A null result means no Templates package source is configured, which decides which
            // template section is rendered.
            var packageSource = await ProGetClient.TryCreateTemplatesSourceAsync();
            if (packageSource == null)
            {
                templatesRenderer = new TitledContainer(
                    "Application Templates",
                    InfoBox.Info(
                        new P(
                            "You don't have a ",
                            new A(ListSecureResourcesPage.BuildUrl(), "Templates package source"),
                            " configured. You won't be able to create templatized applications from Privobex's freely available template library, or use your own internal templates."
                        ),
                        new P(
                            "See the ",
                            new A("https://docs.example/docs/buildmaster/administration/applications?utm_source=buildmaster&utm_medium=product&utm_campaign=bminternal6", "application templates documentation") { Target = "_blank" },
                            " to learn more about how reusable application templates."
                        )
                    )
                );
            }
            else
            {
                // The template list is produced by GetTemplates through an AJAX delegate renderer
                // rather than being built in this method.
                templatesRenderer = new AjaxDelegateRenderer(GetTemplates);
            }

            // The two standard blocks are always shown, and the template section chosen above
            // follows them.
            this.MainContent.Add(
                new SimpleAdministrationBanner("Create New Application"),
                new ContentContainer(
                    new TitledContainer(
                        "Standard",
                        new Div(
                            new ApplicationTemplateBlock(
                                "Blank Application",
                                "Create a new application with no pre-built templates.",
                                CreateBlankApplicationPage.BuildUrl(),
                                iconUrl: "/resources/images/layout/logo.svg"
                            ),
                            new ApplicationTemplateBlock(
                                "Clone Application",
                                "Create a clone of an existing application.",
                                CloneApplicationPage.BuildUrl(),
                                iconUrl: "/resources/images/layout/logo-clone.png"
                            )
                        )
                        {
                            Class = "template-container"
                        }
                    ),
                    templatesRenderer
                )
            );
        }

        /// <summary>
        /// A modal link drawn as a card with an icon, a heading and a description, all taken from
        /// the constructor arguments.
        /// </summary>
        private sealed class ApplicationTemplateBlock : ModalHyperLink
        {
            public ApplicationTemplateBlock(string title, string description, string href, string iconUrl)
            {
                this.Classes.Add("application-template-block");
                this.Title = title;
                this.Description = description;
                this.Href = href;
                this.IconUrl = iconUrl;
                // The child controls read the properties assigned just above, so those assignments
                // have to come first.
                this.Controls.Add(
                    new Img(this.IconUrl, this.Title) { Class = "package-icon" },
                    new H3(this.Title),
                    new Div(this.Description) { Class = "description" }
                );
            }
            public string Title { get; }
            public string Description { get; }
            public string IconUrl { get; }
        }

        [AjaxMethod]
        private static async Task DownloadPackageIcon(System.Web.HttpContext context)
        {
            // The slot is taken outside the try, so the finally block releases only a slot this
            // call actually holds.
            await DownloadPackageIcon_semaphore.WaitAsync();

            try
            {
                // A missing or malformed iconUrl makes the Uri constructor below throw, and the
                // outer catch turns that into a 404.
                var url = context.Request.QueryString["iconUrl"];
                // Only icons on the server of the Templates package source are fetched.
                var feedUrl = (await ProGetClient.TryCreateTemplatesSourceAsync())?.PackageSourceData.FeedUrl;
                // GetLeftPart(UriPartial.Authority) keeps the scheme, host and port, so both URLs
                // must match on all three, ignoring case. An icon on the feed's host but on
                // another port or scheme gets a 404.
                if (feedUrl == null || !string.Equals(new Uri(url).GetLeftPart(UriPartial.Authority), new Uri(feedUrl).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                var req = System.Net.WebRequest.CreateHttp(url);
                // The browser's If-Modified-Since is passed upstream so the feed can answer 304. A
                // header that does not parse is ignored and a full request is made.
                var modSinceHeader = context.Request.Headers["If-Modified-Since"];
                if (DateTime.TryParse(modSinceHeader, out var modSinceDate))
                {
                    req.IfModifiedSince = modSinceDate;
                }

                System.Net.WebResponse resp;
                try
                {
                    resp = await req.GetResponseAsync();
                }
                catch (System.Net.WebException ex) when ((ex.Response as System.Net.HttpWebResponse)?.StatusCode == System.Net.HttpStatusCode.NotModified)
                {
                    resp = ex.Response;
                }
                using (var htResp = (System.Net.HttpWebResponse)resp)
                {
                    context.Response.ContentType = htResp.ContentType;

                    // The upstream Last-Modified is sent with public cacheability, so later
                    // browser requests can carry If-Modified-Since and end at the 304 branch.
                    context.Response.Cache.SetCacheability(System.Web.HttpCacheability.Public);
                    context.Response.Cache.SetLastModified(htResp.LastModified);

                    // A 304 keeps the headers set above and writes no body.
                    if (htResp.StatusCode == System.Net.HttpStatusCode.NotModified)
                    {
                        context.Response.StatusCode = 304;
                        context.Response.StatusDescription = "Not Modified";
                        return;
                    }

                    using (var responseStream = htResp.GetResponseStream())
                    using (var buffer = new System.IO.MemoryStream())
                    {
                        // The whole icon is buffered in memory with a synchronous copy, then
                        // written to the client in a single asynchronous write.
                        responseStream.CopyTo(buffer);
                        var pic = buffer.ToArray();
                        await context.Response.OutputStream.WriteAsync(pic, 0, pic.Length);
                    }
                }
            }
            catch
            {
                // Any failure, such as a bad URL, a network error or an upstream status other than
                // 304, becomes a 404 without an error body.
                context.Response.StatusCode = 404;
                return;
            }
            finally
            {
                DownloadPackageIcon_semaphore.Release();
            }
        }

        protected override void AddSideBySideResources()
        {
            // The dark-mode stylesheet is included in addition to the base stylesheet, never in
            // its place.
            this.IncludeClientResource(new StylesheetResource("/pages/applications/createnewapplicationpage.cs.css"));
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(new StylesheetResource("/pages/applications/createnewapplicationpage.cs.darkmode.css"));
            }
        }

        /// <summary>
        /// Modal page that receives the package identity through query-string properties. IsSample
        /// changes the title and labels, and decides whether history is imported.
        /// </summary>
        [ModalPage]
        [CanonicalUrl("/administration/applications/create/from-template")]
        [PageTitle("Create Application From Template")]
        [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplicationsAndGroups)]
        private sealed class CreateApplcationFromTemplatePage : BuildMasterSimplePage
        {
            [QueryStringArgument]
            public string PackageName { get; set; }
            [QueryStringArgument]
            public string PackageVersion { get; set; }
            [QueryStringArgument]
            public string PackageTitle { get; set; }
            [QueryStringArgument]
            public bool IsSample { get; set; }

            public static string BuildUrl(string packageName, string packageVersion, string packageTitle, bool isSample)
            {
                // The argument names match the QueryStringArgument property names above, so the
                // values come back into those properties when the page is opened.
                return HttpArgumentProvider.BuildUrl<CreateApplcationFromTemplatePage>(
                    Arg("PackageName", packageName),
                    Arg("PackageVersion", packageVersion),
                    Arg("PackageTitle", packageTitle),
                    Arg("IsSample", isSample)
                );
            }

            protected override void CreateChildControls()
            {
                // Required, and server validation rejects any name for which ApplicationCache
                // already returns an application.
                var txtApplicationName = new AhTextInput
                {
                    Required = true,
                    ServerValidate = val => ApplicationCache.GetApplication(val) == null
                        ? new ValidationResults(true) : new ValidationResults(false, "The application \"" + val + "\" already exists.")
                };

                // One option per raft, with the raft name used as both the value and the text.
                var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Name)));

                if (IsSample)
                {
                    this.Title = "Import Sample Application";
                }

                this.MainContent.Add(
                    new SlimFormField((IsSample ? "Sample" : "Template") + " name:", PackageTitle ?? ""),
                    new SlimFormField("Package:", PackageName + " v" + PackageVersion),
                    new SlimFormField("Application name:", txtApplicationName),
                    new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1 },
                    new ActionButtonContainer
                    {
                        new PostBackButtonLink
                        {
                            InnerText = "Create Application",
                            ClickAsync = async () =>
                            {
                                // Stops here when the required check or the duplicate-name
                                // validation failed.
                                if (!this.IsValid)
                                    return;

                                // Makes sure the templates source exists before it is fetched,
                                // because its resource id is read from the result below.
                                await ProGetClient.EnsureTemplatesSourceAsync();

                                ProGetClient packageSource = await ProGetClient.TryCreateTemplatesSourceAsync();

                                // Carries everything the import needs. Missing environments are
                                // always created, history is imported only for samples, and the
                                // name is trimmed.
                                var execution = new ImportApplicationExecution
                                {
                                    ApplicationName = txtApplicationName.Value.Trim(),
                                    CreateMissingEnvironments = true,
                                    ImportHistory = this.IsSample,

                                    PackageName = PackageName,
                                    PackageVersion = PackageVersion,
                                    PackageSourceId = packageSource.PackageSourceData.ResourceInfo.Id,
                                    RaftName = ddlRafts.SelectedValue,
                                    CreatedByUser = User.UserInfo
                                };

                                // The execution is stored as persisted-object XML in a new manual
                                // execution, and .Value takes the id that the call returns.
                                int executionId = (await DB.Executions_CreateManualExecutionAsync(
                                    "Import Application",
                                    Persistence.SerializeToPersistedObjectXml(execution),
                                    BuildMaster.BuildMasterConfig.Service.HighAvailabilityMode
                                )).Value;

                                // Asks the service to run the Execution Dispatcher executer so
                                // that the queued execution gets started.
                                BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");

                                // Closes the modal and directs the user to the progress page for
                                // the new execution.
                                this.CloseModalWindow(Pages.Executions.ExecutionInProgressPage.BuildUrl(executionId));
                            }
                        },
                        new CloseModalButtonLink()
                    }
                );
            }
        }
    }
}
