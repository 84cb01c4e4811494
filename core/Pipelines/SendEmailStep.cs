/*
 * An email step whose recipient, subject and body are written as quoted Send-Email arguments.
 * PrePostScript.Parse recovers the same three values from that text.
 */
using Privobex.Documentation;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>Sends an email.</summary>
    public sealed class SendEmailStep : PrePostScript
    {
        public SendEmailStep(string to, string subject, string body)
        {
            this.To = to;
            this.Subject = subject;
            this.Body = body;
        }

        public string To { get; }
        public string Subject { get; }
        public string Body { get; }

        /// <summary>
        /// The arguments must stay in the order To, Subject, Text, because the email pattern in
        /// PrePostScript accepts only that order.
        /// </summary>
        public override string ToOtterScript() => $"Send-Email(To: {Quote(this.To)}, Subject: {Quote(this.Subject)}, Text: {Quote(this.Body)});";
        public override RichDescription GetDescription() => new RichDescription("Send email to ", new Hilite(this.To), " with subject ", new Hilite(this.Subject));
    }
}
