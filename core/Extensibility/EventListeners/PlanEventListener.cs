/*
 * Runs the OtterScript stored in PlanText, unchanged, when its one event occurs. The event code is
 * normalized the same way as in the email listener.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.Documentation;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    /// <summary>Runs an OtterScript plan when its event occurs.</summary>
    [DisplayName("Run Plan")]
    [Description("Runs an OtterScript plan when an event occurs.")]
    public sealed class PlanEventListener : EventListenerBase
    {
        [DisplayName("Event")]
        [Description(EventCodeHelp)]
        public string EventCode { get; set; } = "DEPCMP";

        [DisplayName("Plan")]
        [Description("The OtterScript to run, such as Log-Information \"hello\";")]
        public string PlanText { get; set; }

        /// <summary>
        /// A blank code makes the listener answer to no event; otherwise the code is trimmed and
        /// upper-cased.
        /// </summary>
        public override IEnumerable<string> GetEventTypes() => string.IsNullOrWhiteSpace(this.EventCode) ? new string[0] : new[] { this.EventCode.Trim().ToUpperInvariant() };
        /// <summary>
        /// Returns the text as stored, which is null while no plan has been set.
        /// </summary>
        public override string GetPlanText() => this.PlanText;
        public override RichDescription GetCustomDescription() => new RichDescription("Run a plan when ", new Hilite(this.EventCode), " occurs");
    }
}
