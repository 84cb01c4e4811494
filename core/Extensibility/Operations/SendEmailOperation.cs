/*
 * Parses the recipient list, builds one message from the Subject and Text arguments, and sends it
 * synchronously through a client built from the SMTP settings; the returned task is always already
 * complete.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations
{
    /// <summary>
    /// Send-Email(To: "a@example.com, b@example.com", Subject: "...", Text: "..."): sends an email
    /// through the SMTP server of the SMTP settings (see <see cref="BuildMasterSmtpClient"/>); a send
    /// that fails is logged as an error.
    /// </summary>
    [ScriptAlias("Send-Email")]
    [DisplayName("Send Email")]
    [Description("Sends an email through the SMTP server configured in Administration > SMTP.")]
    public sealed class SendEmailOperation : Operation
    {
        public override Task ExecuteAsync(OperationExecutionContext context)
        {
            var to = (context.GetArgument("To") ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
            if (to.Count == 0)
            {
                context.Log.LogError("Send-Email: no recipient (To) was given.");
                return Task.CompletedTask;
            }

            try
            {
                using (var smtp = new BuildMasterSmtpClient(BuildMasterConfig.Smtp.Host, BuildMasterConfig.Smtp.Port, BuildMasterConfig.Smtp.UserName, BuildMasterConfig.Smtp.Password, BuildMasterConfig.Smtp.SslEnabled))
                using (var message = new MailMessage { Subject = context.GetArgument("Subject") ?? string.Empty, Body = context.GetArgument("Text") ?? string.Empty })
                {
                    // A From address is set only when one is configured.
                    if (!string.IsNullOrWhiteSpace(BuildMasterConfig.Smtp.FromAddress))
                        message.From = new MailAddress(BuildMasterConfig.Smtp.FromAddress);
                    foreach (var address in to)
                        message.To.Add(new MailAddress(address));

                    context.Log.LogInformation($"Sending email to {string.Join(", ", to)}...");
                    smtp.Send(message);
                    context.Log.LogInformation("Email sent.");
                }
            }
            catch (Exception ex) when (ex is SmtpException || ex is FormatException || ex is InvalidOperationException)
            {
                // Only SMTP failures, malformed addresses (MailAddress throws FormatException) and
                // InvalidOperationException are caught and logged; other exceptions escape the
                // operation.
                context.Log.LogError("Unable to send email: " + ex.Message);
            }

            return Task.CompletedTask;
        }
    }
}
