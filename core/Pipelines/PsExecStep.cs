/*
 * Wraps PowerShell text as a PSExec step. It is written unchanged between >> markers, and its
 * description shows a shortened first line.
 */
using Privobex.Documentation;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>Runs a PowerShell script.</summary>
    public sealed class PsExecStep : PrePostScript
    {
        public PsExecStep(string psScript)
        {
            this.PsScript = psScript;
        }

        public string PsScript { get; }

        public override string ToOtterScript() => $"PSExec >>{this.PsScript}>>;";
        public override RichDescription GetDescription() => new RichDescription("Execute PowerShell: ", new Hilite(FirstLine(this.PsScript)));

        /// <summary>
        /// Trims the text, keeps what comes before the first line feed, and cuts it at 60
        /// characters. For example, a 75-character line shows as its first 60 characters plus
        /// "...".
        /// </summary>
        private static string FirstLine(string text)
        {
            var line = (text ?? string.Empty).Trim().Split('\n')[0].Trim();
            return line.Length > 60 ? line.Substring(0, 60) + "..." : line;
        }
    }
}
