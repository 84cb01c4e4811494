/*
 * A step that assigns one string value to a named variable, written as an OtterScript set
 * statement.
 */
using Privobex.Documentation;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>Sets a variable for the rest of the stage.</summary>
    public sealed class SetVariableStep : PrePostScript
    {
        public SetVariableStep(string name, string value)
        {
            // All leading $ signs are dropped and null becomes empty, because the output adds one
            // $ back. For example, "$$Ver" is stored as Ver.
            this.Name = (name ?? string.Empty).TrimStart('$');
            this.Value = value;
        }

        public string Name { get; }
        public string Value { get; }

        /// <summary>
        /// Only the value is quoted. Parse reads the statement back only if the name uses letters,
        /// digits, underscore or hyphen.
        /// </summary>
        public override string ToOtterScript() => $"set ${this.Name} = {Quote(this.Value)};";
        public override RichDescription GetDescription() => new RichDescription("Set variable ", new Hilite("$" + this.Name), " to ", new Hilite(this.Value));
    }
}
