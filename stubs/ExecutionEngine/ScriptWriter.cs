// Stand-in for the OtterScript execution engine (outside library): writes statements and modules
// back as OtterScript text that Parser.Compiler reads again. See README.md "Stand-ins".
using System;
using System.IO;
using System.Linq;
using Privobex.Diagnostics;

namespace Privobex.ExecutionEngine
{
    public sealed class ScriptWriter
    {
        private readonly TextWriter writer;
        private int indent;

        public ScriptWriter(TextWriter writer) => this.writer = writer ?? throw new ArgumentNullException(nameof(writer));

        /// <summary>The block's modules, then its statements.</summary>
        public void WriteBlock(ScopedStatementBlock block)
        {
            foreach (var template in block.Templates.Values)
                this.WriteTemplate(template);
            foreach (var statement in block.Statements)
                this.WriteStatement(statement);
        }

        public void WriteTemplate(NamedTemplate template)
        {
            var parameters = string.Join(", ", template.ParameterList.Select(p => (p.IsOutput ? "out " : "") + p.Name + (p.DefaultValue == null ? "" : " = " + Value(p.DefaultValue))));
            this.WriteLine("module " + template.Name + (parameters.Length > 0 ? "<" + parameters + ">" : ""));
            this.WriteBody(template.Body);
        }

        public void WriteStatement(Statement statement)
        {
            switch (statement)
            {
                case ActionStatement a:
                    var args = a.PositionalArguments.Select(Value)
                        .Concat(a.Arguments.Select(p => p.Key + ": " + Value(p.Value)))
                        .Concat(a.OutArguments.Select(p => p.Key + " => " + p.Value));
                    var list = string.Join(", ", args);
                    this.WriteLine(a.ActionName + (list.Length > 0 ? " " + list : "") + ";");
                    break;
                case LogStatement l:
                    this.WriteLine(LogName(l.Level) + " " + Value(l.Text) + ";");
                    break;
                case AssignVariableStatement s:
                    this.WriteLine("set " + s.TargetExpression + " = " + Value(s.VariableValue) + ";");
                    break;
                case AwaitStatement w:
                    this.WriteLine(w.Token == null ? "await;" : "await " + w.Token + ";");
                    break;
                case AnonymousBlockStatement b:
                    this.WriteBody(b.Body);
                    break;
                case ContextIterationStatement c:
                    this.WriteLine("for " + c.ContextType + " " + c.Source);
                    this.WriteBody(c.Body);
                    break;
                case SetContextStatement c:
                    this.WriteLine("for " + c.ContextType + " " + Value(c.ContextValue ?? string.Empty));
                    this.WriteBody(c.Body);
                    break;
                case ExecutionDirectiveStatement d:
                    var directives = new[]
                    {
                        d.Exclusive ? "lock=" + (d.ExclusiveToken ?? string.Empty) : null,
                        d.Asynchronous ? (d.AsyncToken == null ? "async" : "async=" + d.AsyncToken) : null
                    };
                    this.WriteLine("with " + string.Join(", ", directives.Where(x => x != null)));
                    this.WriteBody(d.Body);
                    break;
                case IterationBlockStatement i:
                    this.WriteLine("foreach " + i.IterationVariable + " in " + i.Source);
                    this.WriteBody(i.Body);
                    break;
                case PredicateStatement p:
                    this.WriteLine("if " + p.Predicate);
                    this.WriteBody(p.TrueBlock);
                    if (p.FalseBlock != null)
                    {
                        this.WriteLine("else");
                        this.WriteBody(p.FalseBlock);
                    }
                    break;
                default:
                    throw new NotSupportedException($"A {statement?.GetType().Name} can't be written as OtterScript.");
            }
        }

        private void WriteBody(ScopedStatementBlock body)
        {
            this.WriteLine("{");
            this.indent++;
            this.WriteBlock(body);
            this.indent--;
            this.WriteLine("}");
        }

        private void WriteLine(string text) => this.writer.WriteLine(new string(' ', this.indent * 4) + text);

        /// <summary>Lists and maps as they are; any other value double-quoted (its variables still expanded).</summary>
        private static string Value(string value)
        {
            value = value ?? string.Empty;
            if (value.StartsWith("@(") || value.StartsWith("%("))
                return value;
            var sb = new System.Text.StringBuilder("\"");
            for (int i = 0; i < value.Length; i++)
            {
                // an escape (`x) is kept as it is; a bare quote gets one
                if (value[i] == '`' && i + 1 < value.Length)
                    sb.Append(value[i]).Append(value[++i]);
                else if (value[i] == '"')
                    sb.Append("`\"");
                else
                    sb.Append(value[i]);
            }
            return sb.Append('"').ToString();
        }

        private static string LogName(MessageLevel level)
        {
            switch (level)
            {
                case MessageLevel.Debug: return "Log-Debug";
                case MessageLevel.Warning: return "Log-Warning";
                case MessageLevel.Error: return "Log-Error";
                default: return "Log-Information";
            }
        }
    }
}
