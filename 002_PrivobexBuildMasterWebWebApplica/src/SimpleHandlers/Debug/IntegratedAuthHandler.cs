/*
 * Writes a plain-text diagnostic report on how the server resolves the Windows-authenticated
 * LOGON_USER. The report covers the integrated-auth setting, the active user directory, the parsed
 * domain and id, a lookup in a default LDAP directory, and a parse plus trusted-domain listing
 * from a multi-domain Active Directory directory. Each step writes its result as it runs, so a
 * failure partway leaves the earlier lines in the response, followed by the exception text.
 */
using System;
using System.ComponentModel;
using System.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.Security.UserDirectories;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Debug
{
    [CanonicalUrl("/debug/integrated-auth")]
    internal sealed class IntegratedAuthHandler : SimpleHandler
    {
        /// <summary>
        /// Set at the start of each request; WriteLine reads it, so it must be assigned before any
        /// output.
        /// </summary>
        private HttpContext context;

        protected override void ProcessRequest(HttpContext context)
        {
            this.context = context;
            this.context.Response.ContentType = "text/plain";
            this.WriteLine($"IntegratedAuthEnabled:\t{BuildMasterConfig.Web.IntegratedAuthenticationEnabled}");
            this.WriteLine("LOGON_USER:\t\t" + context.Request.ServerVariables["LOGON_USER"]);
            try
            {
                // Kept in its own try so a failure while describing the user directory is reported
                // and the rest of the report still runs.
                try
                {
                    this.WriteLine("---------");
                    this.WriteLine("Current User Directory:");
                    // Uses the directory type's DisplayName attribute when present, otherwise the
                    // bare type name.
                    this.WriteLine(WebUserContext.CurrentUserDirectory.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? WebUserContext.CurrentUserDirectory.GetType().Name);
                }
                catch (Exception ex)
                {
                    this.WriteLine("Error getting current user directory: " + ex);
                }

                this.WriteLine("---------");
                var parsedUser = DomainId.Parse(context.Request.ServerVariables["LOGON_USER"]);
                // A null parse result skips every directory lookup below.
                if (parsedUser == null)
                {
                    this.WriteLine("DomainId was parsed as null, cannot search for user.");
                }
                else
                {
                    this.WriteLine("Domain:\t\t" + parsedUser.Domain);
                    this.WriteLine("Id:\t\t" + parsedUser.Id);
                    this.WriteLine("---------");
                    this.WriteLine("Default LDAP directory:");
                    var ds = new LdapDirectory();
                    var user = ds.TryGetUser(parsedUser.Id);
                    if (user == null)
                    {
                        this.WriteLine("Username not found.");
                    }
                    else
                    {
                        this.WriteLine("Username:\t\t" + user.Name);
                    }

                    var messages = new System.Collections.Generic.List<string>();
                    this.WriteLine("---------");
                    this.WriteLine("Default AD Multiple Domain Forest directory:");
                    var ds2 = new MultiDomainActiveDirectory();
                    // Collects the messages the directory logs, so they can be printed after each
                    // operation.
                    ds2.MessageLogged += (s, e) => messages.Add(e.Message);
                    var user2 = ds2.TryParseLogonUser(context.Request.ServerVariables["LOGON_USER"]);
                    if (user2 == null)
                    {
                        this.WriteLine("Could not parse LOGON_USER.");
                    }
                    else
                    {
                        this.WriteLine("LOGON_USER parsed as: " + user2.Name);
                    }

                    this.WriteLine("Additional messages:");
                    foreach (var msg in messages)
                    {
                        this.WriteLine(" - " + msg);
                    }
                    // Cleared so the second message list shows only what GetTrustedDomains logged.
                    messages.Clear();

                    this.WriteLine("Trusted Domains:");
                    var domains = ds2.GetTrustedDomains();
                    foreach (var domain in domains)
                    {
                        this.WriteLine(" - " + domain);
                    }

                    this.WriteLine("Additional messages:");
                    foreach (var msg in messages)
                    {
                        this.WriteLine(" - " + msg);
                    }
                }
            }
            catch (Exception ex)
            {
                // A blank line separates the partial report from the exception details.
                this.WriteLine();
                this.WriteLine("Exception occurred: " + ex);
            }
        }

        private void WriteLine(string line = null)
        {
            // Called with no argument, it writes just CRLF.
            this.context.Response.Write(line + "\r\n");
        }
    }
}
