/*
 * Shows a modal form for the server's outbound proxy: no proxy, the operating system's settings,
 * or a manual host, port, credentials and bypass list. The dropdown values "0", "1" and "2" drive
 * every branch. A client script hides the manual fields for the first two options. The Test button
 * builds a one-off request from the unsaved form values. The Save button writes those values to
 * BuildMasterConfig.Proxy, replaces WebRequest.DefaultWebProxy, shuts down the web application,
 * restarts the service and closes the modal.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Agents;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Messaging;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration
{
    /// <summary>
    /// Configures proxy settings.
    /// </summary>
    [Privobex.Licensing.LicenseNotRequired]
    [PageTitle("Proxy Configuration")]
    [ModalPage]
    [CanonicalUrl("/administration/proxy-configuration")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    internal sealed class ProxyConfigurationPage : BuildMasterSimplePage
    {
        public const string PageTitle = "Proxy Configuration";

        /// <summary>
        /// Only changes the label of the second dropdown option; the stored choice is the same on
        /// every platform.
        /// </summary>
        private static string SystemName => Privobex.PrivobexLib.IsWindows ? "Windows" : "system";

        public static string BuildUrl()
        {
            return BuildUrlBase<ProxyConfigurationPage>();
        }

        protected override void CreateChildControls()
        {
            // The selected option comes from two stored flags: Enabled false selects "0" whatever
            // UseDefault holds, Enabled with UseDefault selects "1", and Enabled without
            // UseDefault selects "2".
            var ddlProxyUse = new Privobex.Web.Controls.SimpleHtml.Select(
               new Option("No Proxy", "0", !BuildMasterConfig.Proxy.Enabled),
               new Option("Use " + SystemName + " proxy settings", "1", BuildMasterConfig.Proxy.Enabled && BuildMasterConfig.Proxy.UseDefault),
               new Option("Manual configuration", "2", BuildMasterConfig.Proxy.Enabled && !BuildMasterConfig.Proxy.UseDefault)
            ) { ID = "ddlProxyUse" };

            var txtHost = new AhTextInput { Value = BuildMasterConfig.Proxy.Host };
            // The field is marked as an integer input, yet both click handlers below still parse
            // its text themselves and handle a parse that yields null.
            var txtPort = new AhTextInput { Type = Privobex.Web.ValidationType.Integer, Value = BuildMasterConfig.Proxy.Port.ToString() };
            var txtUserName = new AhTextInput { Value = BuildMasterConfig.Proxy.UserName };
            var txtPassword = new AhPasswordInput { PasswordValue = BuildMasterConfig.Proxy.Password };
            // Stored bypass entries are shown one per line; a stored array holding a single empty
            // string shows as an empty box, and a null array leaves the value null.
            var txtExcludeURLs = new AhTextArea { Value = BuildMasterConfig.Proxy.BypassUrls == null ? null : string.Join(Environment.NewLine, BuildMasterConfig.Proxy.BypassUrls) };
            var chkBypassLocal = new AhCheckboxInput { LabelText = "Bypass local addresses", Checked = BuildMasterConfig.Proxy.BypassOnLocal };
            var txtTestUrl = new AhTextInput { Placeholder = "http://privobex.com" };

            var ctlConnectionMessage = new InfoBlock { Visible = false, Solid = false };

            var btnTestUrl = new PostBackButtonLink
            {
                InnerText = "Test",
                Classes = { "button", "small", "solid", "blue" },
                Click = () =>
                {
                    // The test reads the form's current values rather than the stored
                    // configuration, so a setting can be tried before Save writes anything.
                    try
                    {
                        var url = AH.CoalesceString(txtTestUrl.Value, txtTestUrl.Placeholder);
                        var req = (HttpWebRequest)WebRequest.Create(url);
                        req.UserAgent = $"ProGet/{typeof(BuildMasterConfig).Assembly.GetName().Version} ({Environment.OSVersion})";
                        // A null Proxy sends the request directly, matching the "No Proxy" option.
                        if (ddlProxyUse.SelectedValue == "0")
                        {
                            req.Proxy = null;
                        }
                        else if (ddlProxyUse.SelectedValue == "1")
                        {
                            // Option "1" uses whatever process-wide default proxy is in effect
                            // when the test runs.
                            req.Proxy = System.Net.WebRequest.DefaultWebProxy;
                        }
                        else
                        {
                            // Manual mode follows the same rules as Save. Bypass lines are split
                            // on CRLF or LF with blanks dropped, so "a.com\r\n\r\nb.com" becomes
                            // ["a.com", "b.com"]. When the port parse yields null, port 0 is used
                            // here instead of the stored port.
                            req.Proxy = new WebProxy
                            {
                                BypassProxyOnLocal = chkBypassLocal.Checked,
                                BypassList = string.IsNullOrEmpty(txtExcludeURLs.Value) ? new string[0] : txtExcludeURLs.Value.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries),
                                Address = new UriBuilder("http", txtHost.Value, (AH.ParseInt(txtPort.Value) ?? 0)).Uri,
                                Credentials = new NetworkCredential(txtUserName.Value, txtPassword.PasswordValue),
                            };
                        }

                        // GetResponse throws on connection failures and on error status codes,
                        // which sends control to the catch block; the response body is never read.
                        req.GetResponse();

                        ctlConnectionMessage.Visible = true;
                        AhControls.AddLiteral(ctlConnectionMessage.Controls, "Success!");
                        ctlConnectionMessage.BlockType = InfoBlockType.Success;
                    }
                    catch (Exception ex)
                    {
                        // Any exception, including one from a malformed URL or host, is shown as a
                        // failure with its message instead of propagating out of the postback.
                        ctlConnectionMessage.Visible = true;
                        AhControls.AddLiteral(ctlConnectionMessage.Controls, "Test failed: " + ex.Message);
                        ctlConnectionMessage.BlockType = InfoBlockType.Error;
                    }
                }
            };
            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save Proxy Settings",
                Click = () =>
                {
                    // The "No Proxy" branch blanks the stored host, credentials and bypass list,
                    // but it leaves Port and UseDefault as they were.
                    if (ddlProxyUse.SelectedValue == "0")
                    {
                        BuildMasterConfig.Proxy.Enabled = false;
                        BuildMasterConfig.Proxy.Host = "";
                        BuildMasterConfig.Proxy.BypassOnLocal = false;
                        // A cleared bypass list is stored as one empty string rather than an empty
                        // array; the WebProxy built below filters such empty entries out.
                        BuildMasterConfig.Proxy.BypassUrls = new string[] { "" };
                        BuildMasterConfig.Proxy.Password = "";
                        BuildMasterConfig.Proxy.UserName = "";
                    }
                    else if (ddlProxyUse.SelectedValue == "1")
                    {
                        // Only the two flags change here, so any stored manual host, port and
                        // credentials are kept.
                        BuildMasterConfig.Proxy.Enabled = true;
                        BuildMasterConfig.Proxy.UseDefault = true;
                    }
                    else
                    {
                        BuildMasterConfig.Proxy.Host = txtHost.Value ?? "";
                        // A blank or non-numeric port keeps the previously stored port.
                        BuildMasterConfig.Proxy.Port = AH.ParseInt(txtPort.Value) ?? BuildMasterConfig.Proxy.Port;
                        BuildMasterConfig.Proxy.UseDefault = false;
                        BuildMasterConfig.Proxy.Enabled = true;
                        BuildMasterConfig.Proxy.BypassOnLocal = chkBypassLocal.Checked;
                        BuildMasterConfig.Proxy.BypassUrls = String.IsNullOrEmpty(txtExcludeURLs.Value) ? new string[] { "" } : txtExcludeURLs.Value.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        BuildMasterConfig.Proxy.Password = txtPassword.PasswordValue ?? "";
                        BuildMasterConfig.Proxy.UserName = txtUserName.Value ?? "";
                    }

                    // The live default proxy is rebuilt from the values just stored. When
                    // UseDefault is set or the proxy is disabled, it becomes null. Otherwise, it
                    // is a WebProxy built from the stored host, port, non-empty bypass entries and
                    // credentials.
                    if (BuildMasterConfig.Proxy.UseDefault)
                        WebRequest.DefaultWebProxy = null;
                    else
                        WebRequest.DefaultWebProxy = BuildMasterConfig.Proxy.Enabled
                            ? new WebProxy
                            {
                                BypassProxyOnLocal = BuildMasterConfig.Proxy.BypassOnLocal,
                                BypassList = (BuildMasterConfig.Proxy.BypassUrls ?? new string[0]).Where(u => !string.IsNullOrEmpty(u)).ToArray(),
                                Address = new UriBuilder("http", BuildMasterConfig.Proxy.Host, BuildMasterConfig.Proxy.Port).Uri,
                                Credentials = new NetworkCredential(BuildMasterConfig.Proxy.UserName, BuildMasterConfig.Proxy.Password),
                            }
                            : null;

                    // The web application shutdown and the service restart are requested only
                    // after every configuration write above has run.
                    System.Web.Hosting.HostingEnvironment.InitiateShutdown();
                    BuildMasterServiceMessenger.Restart();

                    this.CloseModalWindow(true);
                }
            };

            // Given a fixed ID so the document-ready script below can show or hide it.
            var ctlManualConfiguration = new Div(
                new SlimFormField("Proxy host/server:", txtHost),
                new SlimFormField("Port:", txtPort),
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                new SlimFormField("Exclude URLs:", txtExcludeURLs) { HelpText = "By default, all external requests will pass through the proxy unless they're explicitly listed here. URLs should be separated with newlines." },
                new SlimFormField("Bypass local:", chkBypassLocal) { HelpText = "When Bypass Local Addresses is set, requests to local Internet resources do not use the proxy server. Local requests are identified by the lack of a period (.) in the URI, as in http://webserver/, or access the local server, including http://localhost, http://loopback, or http://127.0.0.1." }
            )
            { ID = "ctlManualConfiguration" };

            this.MainContent.Add(
                new SlimFormField("Proxy usage:", ddlProxyUse),
                    ctlManualConfiguration,
                    new SlimFormField("Test configuration:",
                        new Div(txtTestUrl, btnTestUrl, ctlConnectionMessage)
                        {
                            Class = "test-proxy-container"
                        }
                    )
                        { HelpText = "Test the proxy settings by entering a URL outside of the network, e.g. http://privobex.com/." },
                    new ActionButtonContainer(btnSave, new CloseModalButtonLink()),
                    new RenderJQueryDocReadyDelegator(w =>
                    {
                        // The emitted script hides the manual block when the selected index is 0
                        // or 1 and shows it for 2. The trailing .change() runs the handler once on
                        // load, so the initial visibility matches the stored choice.
                        w.Write($"$('#{ddlProxyUse.ID}')");
                        w.Write(".change(function(){");
                        w.Write("if (this.selectedIndex < 2) $('#{0}').hide(); else $('#{0}').show();", ctlManualConfiguration.ID);
                        w.Write("}).change();");
                    })
                );
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/administration/proxyconfigurationpage.cs.css"));
        }

    }
}
