/*
 * Shows a modal form that loads the SMTP settings from BuildMasterConfig.Smtp into inputs, lets an
 * administrator send a test message, and writes the edited values back. Both button handlers are
 * closures over the input controls created in CreateChildControls, so they read the posted form
 * values rather than the stored configuration. The test handler builds a BuildMasterSmtpClient
 * from those unsaved values and reports any failure in a hidden error box. The save handler copies
 * the same values into the configuration, invalidates its cache and closes the modal.
 */
using System;
using System.Net.Mail;
using Privobex.BuildMaster.Web;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration
{
    [ModalPage]
    [Privobex.Web.PageFree.CanonicalUrl("/administration/smtp")]
    [PageTitle("SMTP Configuration")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageSysSettings)]
    internal sealed class SmtpConfigurationPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Returns the page's address from the base-class helper; the page takes no arguments.
        /// </summary>
        public static string BuildUrl()
        {
            return BuildMasterSimplePage.BuildUrlBase<SmtpConfigurationPage>();
        }

        protected override void CreateChildControls()
        {
            var ctlError = new InfoBox
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            var txtEmailFromAddress = new AhTextInput
            {
                Required = true,
                Value = BuildMasterConfig.Smtp.FromAddress
            };

            var txtServerName = new AhTextInput
            {
                Required = true,
                Value = BuildMasterConfig.Smtp.Host
            };

            // The port is validated as a number but is not required, so an empty value later falls
            // back to 25 when parsed.
            var txtServerPort = new AhTextInput
            {
                Width = 75,
                Type = Privobex.Web.ValidationType.Number,
                Value = BuildMasterConfig.Smtp.Port.ToString()
            };

            var chkEnableSSL = new AhCheckboxInput
            {
                Checked = BuildMasterConfig.Smtp.SslEnabled,
                LabelText = "Use SSL/TLS"
            };

            var txtEmailUser = new AhTextInput
            {
                Value = BuildMasterConfig.Smtp.UserName
            };

            var txtEmailPassword = new AhPasswordInput
            {
                PasswordValue = BuildMasterConfig.Smtp.Password
            };

            // Holds the recipient of the test message only; it starts empty and is never saved to
            // the configuration.
            var txtToEmail = new AhTextInput();

            var btnTestEmail = new PostBackButtonLink
            {
                InnerText = "Send Test Email",
                Class = "button solid blue",
                Click = () =>
                {
                    // Stops when page validation fails, for example when the from address or host
                    // is empty or the port is not numeric.
                    if (!this.IsValid) return;
                    // Resets the error box so only the outcome of this attempt is shown.
                    ctlError.Visible = false;

                    try
                    {
                        // Turns a blank recipient into an exception so it reaches the same catch
                        // block and appears in the error box.
                        if (string.IsNullOrWhiteSpace(txtToEmail.Value))
                        {
                            throw new InvalidOperationException("Test Email address cannot be blank. Please enter an email address to send the test email to.");
                        }

                        // Uses the form values rather than the saved settings, so a configuration
                        // can be tried before Save. A port that does not parse, such as "",
                        // becomes 25. The using blocks dispose the client and the message even
                        // when Send throws.
                        using (var smtp = new BuildMasterSmtpClient(txtServerName.Value, AH.ParseInt(txtServerPort.Value) ?? 25, txtEmailUser.Value, txtEmailPassword.PasswordValue, chkEnableSSL.Checked))
                        using (var msg = new MailMessage())
                        {
                            // MailAddress throws on a malformed address, and the catch below
                            // reports that the same way as a send failure.
                            msg.From = new MailAddress(txtEmailFromAddress.Value);
                            msg.To.Add(new MailAddress(txtToEmail.Value));
                            msg.Subject = "BuildMaster Test Email";
                            msg.Body = "BuildMaster Test Email sent " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss");
                            smtp.Send(msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, whether in building the addresses or in the SMTP exchange,
                        // is shown as text in the error box instead of propagating.
                        ctlError.Visible = true;
                        ctlError.Controls.Add(new LiteralHtml("Error sending email: " + ex.Message, true));
                    }
                }
            };

            var btnSaveChanges = new PostBackButtonLink
            {
                InnerText = "Save Changes",
                Class = "button solid blue",
                Click = () =>
                {
                    if (!this.IsValid) return;

                    // Writes every field back. The port uses the same fallback of 25 as the test
                    // path, so "abc" or an empty value is saved as 25.
                    BuildMasterConfig.Smtp.Host = txtServerName.Value;
                    BuildMasterConfig.Smtp.FromAddress = txtEmailFromAddress.Value;
                    BuildMasterConfig.Smtp.Port = AH.ParseInt(txtServerPort.Value) ?? 25;
                    BuildMasterConfig.Smtp.UserName = txtEmailUser.Value;
                    BuildMasterConfig.Smtp.Password = txtEmailPassword.PasswordValue;
                    BuildMasterConfig.Smtp.SslEnabled = chkEnableSSL.Checked;
                    // Runs only after all six settings are assigned, then the modal is closed.
                    BuildMasterConfig.InvalidateCache();
                    this.CloseModalWindow(); 
                }
            };

            // Places the test button beside the recipient field, while Save and Close share the
            // bottom button row.
            this.MainContent.Add(
                ctlError,
                new SlimFormField("From address:", txtEmailFromAddress),
                new SlimFormField("Host:", txtServerName),
                new SlimFormField("Port:", txtServerPort, chkEnableSSL) { HelpText = "The default SMTP ports are 25 for unsecured connections and 587 for SSL/TLS connections" },
                new SlimFormField("SMTP user name:", txtEmailUser),
                new SlimFormField("SMTP password:", txtEmailPassword),
                new SlimFormField("Test email address:", new Div(txtToEmail, new ActionButtonContainer(btnTestEmail))),
                new ActionButtonContainer(btnSaveChanges, new CloseModalButtonLink())
            );
        }
    }
}
