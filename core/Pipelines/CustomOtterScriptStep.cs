/*
 * Wraps raw OtterScript text as a step: ToOtterScript returns it unchanged and the description
 * shows it trimmed, with null treated as empty in both.
 */
using Privobex.Documentation;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>Any other OtterScript.</summary>
    public sealed class CustomOtterScriptStep : PrePostScript
    {
        public CustomOtterScriptStep(string otterScript)
        {
            this.OtterScript = otterScript;
        }

        public string OtterScript { get; }

        public override string ToOtterScript() => this.OtterScript ?? string.Empty;
        public override RichDescription GetDescription() => new RichDescription("Execute OtterScript: ", new Hilite((this.OtterScript ?? string.Empty).Trim()));
    }
}
