/*
 * Builds the plan an email listener runs. Its event code sets the single event it answers to.
 * GetPlanText turns the recipients, the subject and the event into one Send-Email statement. When
 * no address that isn't blank is set, the recipients come from the owner's user record.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.Documentation;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    /// <summary>
    /// Sends an email (the plan Send-Email) to its addresses, or when it has none to its owner's,
    /// when its event occurs.
    /// </summary>
    [DisplayName("Send Email")]
    [Description("Sends an email when an event occurs.")]
    [EventListenerProperties(RequiresManageAllPrivileges = false)]
    public sealed class EmailEventListener : EmailEventListenerBase
    {
        [DisplayName("Event")]
        [Description(EventCodeHelp)]
        public string EventCode { get; set; } = "DEPCMP";

        [DisplayName("Subject")]
        public string Subject { get; set; }

        /// <summary>
        /// A blank code gives no events at all; otherwise the code is trimmed and upper-cased, so "
        /// depcmp " becomes DEPCMP.
        /// </summary>
        public override IEnumerable<string> GetEventTypes() => string.IsNullOrWhiteSpace(this.EventCode) ? new string[0] : new[] { this.EventCode.Trim().ToUpperInvariant() };

        public override string GetPlanText()
        {
            var to = this.EmailAddresses?.Where(a => !string.IsNullOrWhiteSpace(a)).ToList() ?? new List<string>();
            // The owner's address is looked up only when no address is left after blanks are
            // dropped. If the owner has none either, the recipient list stays empty.
            if (to.Count == 0 && this.OwnerUsername != null)
                to.AddRange(DB.Users_GetUser(this.OwnerUsername).Users.Select(u => u.Email_Address).Where(a => !string.IsNullOrWhiteSpace(a)));

            // A blank subject becomes, for example, "BuildMaster event DEPCMP". The subject and
            // the body both use the code as stored, without trimming it.
            var subject = string.IsNullOrWhiteSpace(this.Subject) ? "BuildMaster event " + this.EventCode : this.Subject;
            return new SendEmailStep(string.Join(", ", to), subject, $"The event {this.EventCode} occurred.").ToOtterScript();
        }

        public override RichDescription GetCustomDescription() => new RichDescription("Send an email to ", new Hilite(string.Join(", ", this.EmailAddresses ?? new string[0])), " when ", new Hilite(this.EventCode), " occurs");
    }
}
