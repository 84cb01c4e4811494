// Stand-in for the OtterScript execution engine (outside library): the statement tree that
// Parser.Compiler builds and Executer.ExecuterThread runs. Only the statements and members the
// project uses; see README.md "Stand-ins".
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Base class of every OtterScript statement.
    /// </summary>
    public abstract class Statement
    {
    }

    /// <summary>
    /// A list of statements run in order, with its own variable scope.
    /// </summary>
    public sealed class ScopedStatementBlock
    {
        public ScopedStatementBlock(params Statement[] statements) : this((IEnumerable<Statement>)statements)
        {
        }
        public ScopedStatementBlock(IEnumerable<Statement> statements)
            : this(statements, null)
        {
        }
        public ScopedStatementBlock(IEnumerable<Statement> statements, IEnumerable<NamedTemplate> templates)
        {
            this.Statements = (statements ?? Enumerable.Empty<Statement>()).Where(s => s != null).ToList().AsReadOnly();
            this.Templates = (templates ?? Enumerable.Empty<NamedTemplate>()).ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        }

        public IReadOnlyList<Statement> Statements { get; }
        /// <summary>The modules (named templates) the block defines, by name.</summary>
        public IReadOnlyDictionary<string, NamedTemplate> Templates { get; }

        public void Write(ScriptWriter writer) => writer.WriteBlock(this);
    }

    /// <summary>
    /// An operation name, optionally with a namespace (written Namespace::Name).
    /// </summary>
    public sealed class QualifiedName : IEquatable<QualifiedName>
    {
        public QualifiedName(string name, string @namespace = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            this.Name = name;
            this.Namespace = string.IsNullOrEmpty(@namespace) ? null : @namespace;
        }

        public string Name { get; }
        public string Namespace { get; }

        public static QualifiedName Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                throw new ArgumentNullException(nameof(s));

            int index = s.IndexOf("::", StringComparison.Ordinal);
            return index < 0 ? new QualifiedName(s) : new QualifiedName(s.Substring(index + 2), s.Substring(0, index));
        }

        public bool Equals(QualifiedName other) => other != null && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(this.Namespace, other.Namespace, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as QualifiedName);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
        public override string ToString() => this.Namespace == null ? this.Name : this.Namespace + "::" + this.Name;
    }

    /// <summary>
    /// A call of an operation: Name positional, Named: value, Output => $variable;
    /// </summary>
    public sealed class ActionStatement : Statement
    {
        public ActionStatement(string actionName, IDictionary<string, string> arguments, IEnumerable<string> positionalArguments = null, IDictionary<string, RuntimeVariableName> outArguments = null)
            : this(QualifiedName.Parse(actionName), arguments, positionalArguments, outArguments)
        {
        }
        public ActionStatement(QualifiedName actionName, IDictionary<string, string> arguments, IEnumerable<string> positionalArguments = null, IDictionary<string, RuntimeVariableName> outArguments = null)
        {
            this.ActionName = actionName ?? throw new ArgumentNullException(nameof(actionName));
            this.Arguments = new Dictionary<string, string>(arguments ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            this.PositionalArguments = (positionalArguments ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
            this.OutArguments = new Dictionary<string, RuntimeVariableName>(outArguments ?? new Dictionary<string, RuntimeVariableName>(), StringComparer.OrdinalIgnoreCase);
        }

        public QualifiedName ActionName { get; }
        public IReadOnlyDictionary<string, string> Arguments { get; }
        public IReadOnlyList<string> PositionalArguments { get; }
        public IReadOnlyDictionary<string, RuntimeVariableName> OutArguments { get; }
    }

    /// <summary>
    /// Log-Debug, Log-Information, Log-Warning or Log-Error with its text.
    /// </summary>
    public sealed class LogStatement : Statement
    {
        public LogStatement(MessageLevel level, string text)
        {
            this.Level = level;
            this.Text = text ?? string.Empty;
        }

        public MessageLevel Level { get; }
        public string Text { get; }
    }

    /// <summary>
    /// set $Target = value;
    /// </summary>
    public sealed class AssignVariableStatement : Statement
    {
        public AssignVariableStatement(string targetExpression, string variableValue)
        {
            this.TargetExpression = targetExpression ?? throw new ArgumentNullException(nameof(targetExpression));
            this.VariableValue = variableValue ?? string.Empty;
        }

        public string TargetExpression { get; }
        public string VariableValue { get; }
    }

    /// <summary>
    /// await; or await token; waits for background (with async) blocks.
    /// </summary>
    public sealed class AwaitStatement : Statement
    {
        public AwaitStatement(string token = null) => this.Token = string.IsNullOrEmpty(token) ? null : token;

        public string Token { get; }
    }

    /// <summary>
    /// A bare { } block.
    /// </summary>
    public sealed class AnonymousBlockStatement : Statement
    {
        public AnonymousBlockStatement(ScopedStatementBlock body) => this.Body = body ?? new ScopedStatementBlock();

        public ScopedStatementBlock Body { get; }
    }

    /// <summary>
    /// for server @(a,b) { } (or foreach server in @(a,b) { }): runs the body once in each context.
    /// </summary>
    public sealed class ContextIterationStatement : Statement
    {
        public ContextIterationStatement(string contextType, string source, ScopedStatementBlock body)
        {
            this.ContextType = contextType ?? throw new ArgumentNullException(nameof(contextType));
            this.Source = source ?? throw new ArgumentNullException(nameof(source));
            this.Body = body ?? new ScopedStatementBlock();
        }

        public string ContextType { get; }
        public string Source { get; }
        public ScopedStatementBlock Body { get; }
    }

    /// <summary>
    /// for server name { }: runs the body in one context.
    /// </summary>
    public sealed class SetContextStatement : Statement
    {
        public SetContextStatement(string contextType, string contextValue, ScopedStatementBlock body)
        {
            this.ContextType = contextType ?? throw new ArgumentNullException(nameof(contextType));
            this.ContextValue = contextValue;
            this.Body = body ?? new ScopedStatementBlock();
        }

        public string ContextType { get; }
        public string ContextValue { get; }
        public ScopedStatementBlock Body { get; }
    }

    /// <summary>
    /// with lock=token, async[=token] { }. A lock token that starts with ! is exclusive across all
    /// executions; otherwise only within this execution.
    /// </summary>
    public sealed class ExecutionDirectiveStatement : Statement
    {
        public ExecutionDirectiveStatement(ScopedStatementBlock body, string exclusiveToken = null, bool exclusive = false, bool asynchronous = false, string asyncToken = null)
        {
            this.Body = body ?? new ScopedStatementBlock();
            this.Exclusive = exclusive || !string.IsNullOrEmpty(exclusiveToken);
            this.ExclusiveToken = exclusiveToken;
            this.Asynchronous = asynchronous || !string.IsNullOrEmpty(asyncToken);
            this.AsyncToken = asyncToken;
        }

        public ScopedStatementBlock Body { get; }
        public bool Exclusive { get; }
        public string ExclusiveToken { get; }
        public bool Asynchronous { get; }
        public string AsyncToken { get; }
    }

    /// <summary>
    /// foreach $item in @(a,b) { }
    /// </summary>
    public sealed class IterationBlockStatement : Statement
    {
        public IterationBlockStatement(RuntimeVariableName iterationVariable, string source, ScopedStatementBlock body)
        {
            this.IterationVariable = iterationVariable ?? throw new ArgumentNullException(nameof(iterationVariable));
            this.Source = source ?? throw new ArgumentNullException(nameof(source));
            this.Body = body ?? new ScopedStatementBlock();
        }

        public RuntimeVariableName IterationVariable { get; }
        public string Source { get; }
        public ScopedStatementBlock Body { get; }
    }

    /// <summary>
    /// if predicate { } else { }
    /// </summary>
    public sealed class PredicateStatement : Statement
    {
        public PredicateStatement(Predicate predicate, ScopedStatementBlock trueBlock, ScopedStatementBlock falseBlock = null)
        {
            this.Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
            this.TrueBlock = trueBlock ?? new ScopedStatementBlock();
            this.FalseBlock = falseBlock;
        }

        public Predicate Predicate { get; }
        public ScopedStatementBlock TrueBlock { get; }
        public ScopedStatementBlock FalseBlock { get; }
    }
}
