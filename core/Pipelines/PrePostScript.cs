/*
 * Converts between a stage's pre- or post-deployment step objects and the OtterScript text the
 * stage stores. Parse tries three fixed statement shapes in turn and keeps anything else as custom
 * text. Quote escapes values with backticks when writing, and Unescape reverses that when reading,
 * so written steps parse back to the same values.
 */
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Documentation;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// A pre- or post-deployment step of a stage, which the stage stores as OtterScript:
    /// <see cref="SendEmailStep"/>, <see cref="SetVariableStep"/>, <see cref="PsExecStep"/>, or any
    /// other script (<see cref="CustomOtterScriptStep"/>). <see cref="Parse"/> reads back what
    /// <see cref="ToOtterScript"/> writes.
    /// </summary>
    public abstract class PrePostScript
    {
        /// <summary>
        /// Each quoted group accepts any character except a quote or backtick, or a backtick
        /// followed by any character. That is exactly what Quote emits. Singleline lets such an
        /// escape pair span a line break.
        /// </summary>
        private static readonly Regex EmailRegex = new Regex(@"^\s*Send-Email\s*\(\s*To:\s*""(?<to>(?:[^""`]|`.)*)""\s*,\s*Subject:\s*""(?<subject>(?:[^""`]|`.)*)""\s*,\s*Text:\s*""(?<body>(?:[^""`]|`.)*)""\s*\)\s*;\s*$", RegexOptions.Singleline);
        /// <summary>
        /// The name allows only letters, digits, underscore and hyphen. For example, set $Ver =
        /// "1.2"; gives name Ver and value 1.2.
        /// </summary>
        private static readonly Regex SetVariableRegex = new Regex(@"^\s*set\s+\$(?<name>[A-Za-z0-9_\-]+)\s*=\s*""(?<value>(?:[^""`]|`.)*)""\s*;\s*$", RegexOptions.Singleline);
        /// <summary>
        /// The greedy .* runs to the last &gt;&gt; before the closing semicolon, so a script that
        /// itself contains &gt;&gt; is still captured whole.
        /// </summary>
        private static readonly Regex PsExecRegex = new Regex(@"^\s*PSExec\s*>>(?<script>.*)>>\s*;\s*$", RegexOptions.Singleline);

        public abstract string ToOtterScript();
        public abstract RichDescription GetDescription();

        public string ToPreDeploymentStep() => this.ToOtterScript();
        public PipelinePostDeploymentStep ToPostDeploymentStep(bool runOnFail) => new PipelinePostDeploymentStep(this.ToOtterScript(), runOnFail);

        /// <summary>
        /// Null is read as empty. Text fitting none of the shapes becomes a CustomOtterScriptStep
        /// holding that text.
        /// </summary>
        public static PrePostScript Parse(string script)
        {
            script = script ?? string.Empty;

            var m = EmailRegex.Match(script);
            if (m.Success)
                return new SendEmailStep(Unescape(m.Groups["to"].Value), Unescape(m.Groups["subject"].Value), Unescape(m.Groups["body"].Value));

            m = SetVariableRegex.Match(script);
            if (m.Success)
                return new SetVariableStep(m.Groups["name"].Value, Unescape(m.Groups["value"].Value));

            m = PsExecRegex.Match(script);
            // The PowerShell text is kept raw, without Unescape, because PsExecStep writes it
            // between >> markers unquoted.
            if (m.Success)
                return new PsExecStep(m.Groups["script"].Value);

            return new CustomOtterScriptStep(script);
        }

        /// <summary>A double-quoted OtterScript string of <paramref name="value"/> (variables in it are still expanded).</summary>
        protected static string Quote(string value)
        {
            // Null writes as "". For example, He said "hi" plus a line feed becomes "He said
            // `"hi`"`n", a single line that the patterns above match.
            var sb = new StringBuilder("\"");
            foreach (char c in value ?? string.Empty)
            {
                switch (c)
                {
                    case '"': sb.Append("`\""); break;
                    // A literal backtick is doubled so Unescape reads it back as one backtick
                    // rather than as an escape.
                    case '`': sb.Append("``"); break;
                    case '\r': sb.Append("`r"); break;
                    case '\n': sb.Append("`n"); break;
                    case '\t': sb.Append("`t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.Append('"').ToString();
        }
        /// <summary>
        /// A backtick followed by r, n or t becomes that control character, and any other escaped
        /// character stands for itself, so `" gives " and `` gives `. A lone backtick at the end is
        /// kept.
        /// </summary>
        private static string Unescape(string value)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '`' && i + 1 < value.Length)
                {
                    char c = value[++i];
                    sb.Append(c == 'r' ? '\r' : c == 'n' ? '\n' : c == 't' ? '\t' : c);
                }
                else
                {
                    sb.Append(value[i]);
                }
            }
            return sb.ToString();
        }
    }
}
