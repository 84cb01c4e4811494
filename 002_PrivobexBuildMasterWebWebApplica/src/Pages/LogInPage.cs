/*
 * Serves the login form; its postback validates credentials against the current user directory,
 * issues a forms-authentication cookie and redirects. The page needs no license or authentication
 * and adds no privilege check. Above the form it can show a warning about directories on the Free
 * license, a banner while Admin/Admin still validates, and a notice for anonymous visitors who
 * arrived with a ReturnUrl. After login, ReturnUrl is used only if IsLocalUrl accepts it and it is
 * not "/"; otherwise the overview page is used.
 */
using System;
using System.DirectoryServices;
using System.Web;
using System.Web.Security;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    [LicenseNotRequired]
    [PageTitle("Log In to BuildMaster")]
    [CanonicalUrl("/log-in")]
    [AuthenticationNotRequired]
    internal sealed class LogInPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public string? ReturnUrl { get; set; }

        /// <summary>
        /// Generates the URL to this page with the current return URL.
        /// </summary>
        public static string BuildUrl(bool setReturnUrl = true)
        {
            // By default the current request's path and query become the return URL. With no
            // current HTTP context, or with setReturnUrl false, null is passed and no query
            // argument is added.
            return BuildUrl(setReturnUrl ? HttpContext.Current?.Request.Url.PathAndQuery : null);
        }

        /// <summary>
        /// Generates the URL to this page, with an optional return URL.
        /// </summary>
        public static string BuildUrl(string returnUrl)
        {
            var args = "";
            if (returnUrl != null)
            {
                // The value is percent-encoded, so "/builds?id=3" becomes "%2Fbuilds%3Fid%3D3" and
                // its own query cannot merge into the login page's query.
                args = "?ReturnUrl=" + Uri.EscapeDataString(returnUrl);
            }

            return HttpArgumentProvider.BuildUrl<LogInPage>() + args;

        }

        protected override void CreateChildControls()
        {
            // True when the current directory is the built-in one; the hint line at the bottom of
            // the page gets its text only when this is false.
            var ldapEnabled = (UserContext.Current.CurrentUserDirectory is BuiltInDirectory);

            var ldapEnabledBox = new SimplePageControl();

            // Any failure while reading the license or creating the configured directory is
            // swallowed, so the page still renders, just without the warning.
            try
            {
                var license = LicensingInformation.Current;
                // Warns only on a Free license whose configured directory is not the built-in one.
                if (license?.LicenseKey?.LicenseType == BuildMasterLicenseType.Free
                    && Factory.CreateUserDirectory(BuildMasterConfig.Web.UserDirectoryId) is not BuiltInDirectory
                    )
                {
                    ldapEnabledBox.Controls.Add(new InfoBox(InfoBoxType.Warning, "Although LDAP / Active Directory is enabled, this feature is not available in BuildMaster Free. ", "Use your Built-in Directory Username and Password to log-in."));
                }
            }
            catch
            {
                // ignore all exceptions
            }

            var bannerHelp = new SimplePageControl(
                new InfoBox(InfoBoxType.Error, new H2("This BuildMaster instance is not secure.")),
                new P("The default administration account created during installation still exists:"),
                new Ul(
                    new Li("Username: ", new Element("code", "Admin")),
                    new Li("Password: ", new Element("code", "Admin"))
                ),
                new P("This message will go away if you change the password, delete the default user, or enable active directory authentication."),
                new ActionButtonContainer(
                    new ButtonLink
                    {
                        ID = "auto-login",
                        InnerText = "Log In as Admin/Admin",
                        Class = "button red",
                        Href = "#"
                    }
                )
            )
            {
                // Visible only while the built-in directory still accepts Admin/Admin, a check
                // repeated on every page load. The button has href "#" and no server-side handler
                // here.
                Visible = WebUserContext.CurrentUserDirectory is BuiltInDirectory builtIn && builtIn.TryGetAndValidateUser("Admin", "Admin") != null
            };

            var txtUserName = new AhTextInput
            {
                Required = true,
                ID = "login-user",
                AllowBrowserAutoComplete = true,
            };

            var txtPassword = new AhPasswordInput
            {
                Required = true,
                ID = "login-password",
                Placeholder = "",
                AllowBrowserAutoComplete = true,
            };

            var ctlLogInError = new InfoBox(
                InfoBoxType.Error,
                new P("Your login attempt was not successful. Please try again.")
            )
            {
                Visible = false
            };

            // Runs on postback. A null result from validation shows the error box and stops, so
            // the user stays on the page.
            var btnLogin = new PostBackButtonLink("Log In", () =>
            {
                try
                {
                    var user = WebUserContext.CurrentUserDirectory.TryGetAndValidateUser(txtUserName.Value, txtPassword.PasswordValue);
                    if (user == null)
                    {
                        ctlLogInError.Visible = true;
                        return;
                    }

                    // The false argument makes the cookie non-persistent, so it lasts only for the
                    // browser session.
                    FormsAuthentication.SetAuthCookie(user.Name, false);

                    var userContext = new UserContext(user);
                    // A user who authenticates but can perform no task sees the error box with an
                    // extra explanation instead of being redirected.
                    if (!userContext.CanPerformAnyTask())
                    {
                        ctlLogInError.Visible = true;
                        ctlLogInError.Controls.Add(new P("Your account does not have any privileges, please contact your system administrator."));
                        return;
                    }

                    // For example, "/builds" redirects there, while "/", an empty value and
                    // "//host/x" all go to the overview page, the last because IsLocalUrl rejects
                    // it.
                    if (!string.IsNullOrEmpty(this.ReturnUrl) && this.ReturnUrl != "/" && IsLocalUrl(this.ReturnUrl))
                    {
                        this.Context.Response.Redirect(this.ReturnUrl);
                    }
                    else
                    {
                        this.Context.Response.Redirect(BuildMasterOverviewPage.BuildUrl());
                    }
                }
                catch (Exception ex)
                {
                    // Any exception shows the error box with its message. A
                    // DirectoryServicesCOMException with one specific error code also adds a hint
                    // about the domain name.
                    ctlLogInError.Visible = true;
                    ctlLogInError.Controls.Add(new P(ex.Message));

                    var comEx = ex as DirectoryServicesCOMException;
                    if (comEx != null && comEx.ErrorCode == -2147016661)
                    {
                        ctlLogInError.Controls.Add(new P("A referral typically means the domain name is incorrect (e.g. user@domain.com instead of user@domain.local)."));
                    }
                }
            })
            {
                ID = "login-button"
            };

            var frmLogin = new Div(
                ctlLogInError,
                new Div(
                    new Element("label", "User name:"),
                    txtUserName
                ),
                new Div(
                    new Element("label", "Password:"),
                    txtPassword
                ),
                new ActionButtonContainer(btnLogin)
            )
            {
                Class = "login-form"
            };

            // The anonymous-user notice shows only when the visitor is anonymous and a ReturnUrl
            // was supplied.
            this.MainContent.Add(
                new ContentContainer(
                    new Div(
                        new Div(
                            new Img()
                            {
                                Src = "/Resources/Images/Layout/logo.png",
                                Alt = "BuildMaster"
                            }
                        )
                        {
                            Class = "logo"
                        },
                        new InfoBlock("The page you are attempting to access requires authentication and you are currently browsing as the anonymous user.")
                        {
                            BlockType = InfoBlockType.Warning,
                            Solid = false,
                            Visible = WebUserContext.IsAnonymous && ReturnUrl != null,
                            Style = "text-align: left"
                        },
                        
                        ldapEnabledBox,
                        bannerHelp,
                        frmLogin,
                        new P(ldapEnabled ? string.Empty : "*Log in with your domain username and password")
                        {
                            Class = "directory-info"
                        }
                    )
                    {
                        Class = "log-in-page"
                    }
                )
            );
        }

        private static bool IsLocalUrl(string url)
        {
            if (url.Length == 0 || url[0] != '/')
                return false;
            foreach (var c in url)
            {
                if (char.IsControl(c) || c == '\\')
                    return false;
            }
            return url.Length == 1 || url[1] != '/';
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        /// <summary>
        /// Loads the login page's own stylesheet and script next to the shared resources.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/loginpage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/loginpage.cs.js"));
        }
    }
}
