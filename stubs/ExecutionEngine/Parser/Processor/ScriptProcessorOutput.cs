// Stand-in for the OtterScript execution engine (outside library): the result of compiling a script.
// See README.md "Stand-ins".
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine.Parser.Processor
{
    public enum ScriptErrorLevel
    {
        Warning = 1,
        Error = 2
    }

    public sealed class ScriptError
    {
        public ScriptError(ScriptErrorLevel level, string message, int lineNumber)
        {
            this.Level = level;
            this.Message = message;
            this.LineNumber = lineNumber;
        }

        public ScriptErrorLevel Level { get; }
        public string Message { get; }
        public int LineNumber { get; }

        public override string ToString() => $"Line {this.LineNumber}: {this.Message}";
    }

    /// <summary>
    /// The compiled script, or a null <see cref="Script"/> when there are errors.
    /// </summary>
    public sealed class ScriptProcessorOutput
    {
        public ScriptProcessorOutput(ScopedStatementBlock script, IEnumerable<ScriptError> errors)
        {
            this.Errors = (errors ?? Enumerable.Empty<ScriptError>()).ToList().AsReadOnly();
            this.Script = this.Errors.Any(e => e.Level >= ScriptErrorLevel.Error) ? null : script;
        }

        public ScopedStatementBlock Script { get; }
        public IReadOnlyList<ScriptError> Errors { get; }
    }
}
