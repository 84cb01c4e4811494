// Stand-in for the OtterScript execution engine (outside library): a small OtterScript parser. It
// reads the statements that the code builds and that plans state:
//   Operation-Name positional, Named: value, Output => $Var;   (Namespace::Operation-Name too)
//   Log-Debug / Log-Information / Log-Warning / Log-Error "text";
//   { ... }   for server @(a,b) { ... }   for server name { ... }   foreach $x in @(a,b) { ... }
//   foreach server in @(a,b) { ... }   with lock=!token, async=token { ... }   await [token];
//   set $x = value;   if condition { ... } else { ... }   # comments
// Values: "text" (` escapes), 'literal', >>multi-line<<, @(list), %(map) or bare text up to , or ;.
// The first syntax error stops the compile; the output then has that error and a null Script.
// See README.md "Stand-ins".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.ExecutionEngine.Parser
{
    public static class Compiler
    {
        public static ScriptProcessorOutput Compile(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            using (var reader = new StreamReader(stream, new UTF8Encoding(false), true, 4096, true))
            {
                return CompileText(reader.ReadToEnd());
            }
        }

        public static ScriptProcessorOutput CompileText(string text)
        {
            var parser = new ScriptParser(text ?? string.Empty);
            try
            {
                var statements = parser.ParseStatements(true);
                return new ScriptProcessorOutput(new ScopedStatementBlock(statements, parser.Templates), null);
            }
            catch (ScriptSyntaxException ex)
            {
                return new ScriptProcessorOutput(null, new[] { new ScriptError(ScriptErrorLevel.Error, ex.Message, ex.LineNumber) });
            }
        }

        private sealed class ScriptSyntaxException : Exception
        {
            public ScriptSyntaxException(string message, int lineNumber) : base(message) => this.LineNumber = lineNumber;
            public int LineNumber { get; }
        }

        private sealed class ScriptParser
        {
            private static readonly Dictionary<string, MessageLevel> logLevels = new Dictionary<string, MessageLevel>(StringComparer.OrdinalIgnoreCase)
            {
                ["Log-Debug"] = MessageLevel.Debug,
                ["Log-Information"] = MessageLevel.Information,
                ["Log-Warning"] = MessageLevel.Warning,
                ["Log-Error"] = MessageLevel.Error
            };

            private readonly string text;
            private int pos;

            public ScriptParser(string text) => this.text = text;

            /// <summary>The modules (module Name&lt;$a, $b = x, out $c&gt; { ... }) read so far.</summary>
            public List<NamedTemplate> Templates { get; } = new List<NamedTemplate>();

            private bool AtEnd => this.pos >= this.text.Length;
            private char Peek => this.AtEnd ? '\0' : this.text[this.pos];

            public List<Statement> ParseStatements(bool topLevel)
            {
                var statements = new List<Statement>();
                while (true)
                {
                    this.SkipTrivia();
                    if (this.AtEnd)
                    {
                        if (!topLevel)
                            throw this.Error("Missing closing }.");
                        return statements;
                    }
                    if (this.Peek == '}')
                    {
                        if (topLevel)
                            throw this.Error("Unexpected }.");
                        this.pos++;
                        return statements;
                    }
                    statements.Add(this.ParseStatement());
                }
            }

            private Statement ParseStatement()
            {
                if (this.Peek == '{')
                    return new AnonymousBlockStatement(this.ParseBlock());

                var word = this.ReadWord();
                if (word.Length == 0)
                    throw this.Error($"Unexpected character '{this.Peek}'.");

                switch (word.ToLowerInvariant())
                {
                    case "set":
                        return this.ParseSet();
                    case "for":
                        return this.ParseFor();
                    case "foreach":
                        return this.ParseForeach();
                    case "with":
                        return this.ParseWith();
                    case "if":
                        return this.ParseIf();
                    case "await":
                        return new AwaitStatement(ProcessedString.Unquote(this.ReadUntilSemicolon()));
                    case "else":
                        throw this.Error("else without if.");
                    case "module":
                        this.Templates.Add(this.ParseModule());
                        return null;
                    default:
                        return this.ParseAction(word);
                }
            }

            private NamedTemplate ParseModule()
            {
                this.SkipTrivia();
                var name = this.ReadWord();
                if (name.Length == 0)
                    throw this.Error("Expected a module name.");
                this.SkipTrivia();
                var header = this.Peek == '{' ? string.Empty : this.ReadHeader("module " + name).Trim();
                var parameters = new List<TemplateArgumentInfo>();
                if (header.Length > 0)
                {
                    if (!header.StartsWith("<") || !header.EndsWith(">"))
                        throw this.Error($"Expected module {name}<$parameters> {{ ... }}.");
                    foreach (var raw in ProcessedString.SplitTopLevel(header.Substring(1, header.Length - 2), ','))
                    {
                        var p = raw.Trim();
                        if (p.Length == 0)
                            continue;
                        bool isOutput = p.StartsWith("out ", StringComparison.OrdinalIgnoreCase);
                        if (isOutput)
                            p = p.Substring(4).Trim();
                        int equals = p.IndexOf('=');
                        var variable = RuntimeVariableName.TryParse((equals < 0 ? p : p.Substring(0, equals)).Trim()) ?? throw this.Error($"Invalid module parameter {raw.Trim()}.");
                        parameters.Add(new TemplateArgumentInfo(variable.ToString(), equals < 0 ? null : ProcessedString.Unquote(p.Substring(equals + 1)), isOutput));
                    }
                }
                return new NamedTemplate(name, parameters, this.ParseBlock());
            }

            private ScopedStatementBlock ParseBlock()
            {
                this.SkipTrivia();
                if (this.Peek != '{')
                    throw this.Error("Expected {.");
                this.pos++;
                return new ScopedStatementBlock(this.ParseStatements(false));
            }

            private Statement ParseSet()
            {
                var raw = this.ReadUntilSemicolon();
                int equals = raw.IndexOf('=');
                var target = equals < 0 ? null : RuntimeVariableName.TryParse(raw.Substring(0, equals).Trim());
                if (target == null)
                    throw this.Error("Expected set $Variable = value;");
                return new AssignVariableStatement(target.ToString(), ProcessedString.Unquote(raw.Substring(equals + 1)));
            }

            private Statement ParseFor()
            {
                this.SkipTrivia();
                var contextType = this.ReadWord();
                if (contextType.Length == 0)
                    throw this.Error("Expected a context type after for.");
                var value = ProcessedString.Unquote(this.ReadHeader("for " + contextType));
                var body = this.ParseBlock();
                if (value.StartsWith("@"))
                    return new ContextIterationStatement(contextType, value, body);
                return new SetContextStatement(contextType, value, body);
            }

            private Statement ParseForeach()
            {
                var match = Regex.Match(this.ReadHeader("foreach"), @"^(\S+)\s+in\s+(.+)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (!match.Success)
                    throw this.Error("Expected foreach $Variable in @(list) { ... }.");
                var source = ProcessedString.Unquote(match.Groups[2].Value);
                var iterator = match.Groups[1].Value;
                var body = this.ParseBlock();
                if (iterator.StartsWith("$"))
                {
                    var variable = RuntimeVariableName.TryParse(iterator) ?? throw this.Error($"Invalid variable name {iterator}.");
                    return new IterationBlockStatement(variable, source, body);
                }
                return new ContextIterationStatement(iterator, source, body);
            }

            private Statement ParseWith()
            {
                string lockToken = null, asyncToken = null;
                bool isAsync = false;
                foreach (var directive in ProcessedString.SplitTopLevel(this.ReadHeader("with"), ','))
                {
                    int equals = directive.IndexOf('=');
                    var name = (equals < 0 ? directive : directive.Substring(0, equals)).Trim();
                    var value = equals < 0 ? null : ProcessedString.Unquote(directive.Substring(equals + 1));
                    if (name.Equals("lock", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(value))
                    {
                        lockToken = value;
                    }
                    else if (name.Equals("async", StringComparison.OrdinalIgnoreCase))
                    {
                        isAsync = true;
                        asyncToken = value;
                    }
                    else
                    {
                        throw this.Error($"Unsupported with directive \"{directive}\".");
                    }
                }
                return new ExecutionDirectiveStatement(this.ParseBlock(), lockToken, lockToken != null, isAsync, asyncToken);
            }

            private Statement ParseIf()
            {
                Predicate predicate;
                int line = this.LineNumber;
                try
                {
                    predicate = Predicate.Parse(this.ReadHeader("if"));
                }
                catch (FormatException ex)
                {
                    throw new ScriptSyntaxException(ex.Message, line);
                }

                var trueBlock = this.ParseBlock();
                ScopedStatementBlock falseBlock = null;
                this.SkipTrivia();
                int save = this.pos;
                if (this.ReadWord().Equals("else", StringComparison.OrdinalIgnoreCase))
                {
                    this.SkipTrivia();
                    int beforeIf = this.pos;
                    if (this.ReadWord().Equals("if", StringComparison.OrdinalIgnoreCase))
                    {
                        falseBlock = new ScopedStatementBlock(this.ParseIf());
                    }
                    else
                    {
                        this.pos = beforeIf;
                        falseBlock = this.ParseBlock();
                    }
                }
                else
                {
                    this.pos = save;
                }
                return new PredicateStatement(predicate, trueBlock, falseBlock);
            }

            private Statement ParseAction(string name)
            {
                QualifiedName actionName;
                if (!Regex.IsMatch(name, @"^([A-Za-z][\w.-]*::)?[A-Za-z][\w.-]*$"))
                    throw this.Error($"Invalid operation name \"{name}\".");
                actionName = QualifiedName.Parse(name);

                var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var positional = new List<string>();
                var outputs = new Dictionary<string, RuntimeVariableName>(StringComparer.OrdinalIgnoreCase);

                this.SkipTrivia();
                // Any other word followed by { is rejected here, so this stub cannot compile the
                // real engine's other block statements, such as try/catch.
                if (this.Peek == '{')
                    throw this.Error($"Unsupported block statement \"{name}\".");
                // Name(arguments); is the same call as Name arguments;
                bool parenthesized = this.Peek == '(';
                char end = parenthesized ? ')' : ';';
                if (parenthesized)
                    this.pos++;

                while (true)
                {
                    this.SkipTrivia();
                    if (this.AtEnd)
                        throw this.Error($"Missing {end} after {name}.");
                    if (this.Peek == end)
                    {
                        this.pos++;
                        this.SkipTrivia();
                        if (parenthesized && this.Peek != ';')
                            throw this.Error($"Missing ; after {name}.");
                        if (parenthesized)
                            this.pos++;
                        break;
                    }

                    int start = this.pos;
                    var argName = this.ReadWord();
                    this.SkipSpaces();
                    if (argName.Length > 0 && !argName.Contains("::") && this.Peek == ':')
                    {
                        this.pos++;
                        if (named.ContainsKey(argName))
                            throw this.Error($"Argument {argName} is given twice.");
                        named[argName] = this.ReadValue(parenthesized);
                    }
                    else if (argName.Length > 0 && string.CompareOrdinal(this.text, this.pos, "=>", 0, 2) == 0)
                    {
                        this.pos += 2;
                        var target = this.ReadValue(parenthesized);
                        outputs[argName] = RuntimeVariableName.TryParse(target) ?? throw this.Error($"Expected a variable after {argName} =>.");
                    }
                    else
                    {
                        this.pos = start;
                        positional.Add(this.ReadValue(parenthesized));
                    }

                    this.SkipTrivia();
                    if (this.Peek == ',')
                        this.pos++;
                    else if (this.Peek != end)
                        throw this.Error($"Expected , or {end} in the arguments of {name}.");
                }

                if (actionName.Namespace == null && logLevels.TryGetValue(actionName.Name, out var level))
                {
                    string message = positional.Count == 1 && named.Count == 0 ? positional[0]
                        : positional.Count == 0 && named.Count == 1 && named.TryGetValue("Text", out var t) ? t
                        : null;
                    if (message == null || outputs.Count > 0)
                        throw this.Error($"{actionName.Name} takes one text argument.");
                    return new LogStatement(level, message);
                }

                return new ActionStatement(actionName, named, positional, outputs);
            }

            /// <summary>
            /// One argument value, as processed-string text: up to the next , or ; (or, <paramref name="inParentheses"/>,
            /// the ) that closes the arguments).
            /// </summary>
            private string ReadValue(bool inParentheses = false)
            {
                this.SkipSpaces();
                if (this.Peek == '"' || this.Peek == '\'')
                {
                    char quote = this.Peek;
                    int start = ++this.pos;
                    while (!this.AtEnd && this.Peek != quote)
                        this.pos += this.Peek == '`' && quote == '"' ? 2 : 1;
                    if (this.AtEnd)
                        throw this.Error("Missing closing quote.");
                    var inner = this.text.Substring(start, this.pos - start);
                    this.pos++;
                    return quote == '"' ? inner : ProcessedString.EscapeLiteral(inner);
                }

                if (string.CompareOrdinal(this.text, this.pos, ">>", 0, 2) == 0)
                {
                    int end = this.text.IndexOf("<<", this.pos + 2, StringComparison.Ordinal);
                    if (end < 0)
                        throw this.Error("Missing closing << of a >> string.");
                    var inner = this.text.Substring(this.pos + 2, end - this.pos - 2);
                    this.pos = end + 2;
                    return inner.StartsWith("\r\n") ? inner.Substring(2) : inner.StartsWith("\n") ? inner.Substring(1) : inner;
                }

                // Quotes and parentheses count only inside an @(list) or %(map) literal.
                int valueStart = this.pos;
                bool literal = this.pos + 1 < this.text.Length && (this.Peek == '@' || this.Peek == '%') && this.text[this.pos + 1] == '(';
                int depth = 0;
                char q = '\0';
                while (!this.AtEnd)
                {
                    char c = this.Peek;
                    if (c == '`') { this.pos += 2; continue; }
                    if (!literal)
                    {
                        if (c == ',' || c == ';' || (inParentheses && c == ')' && depth == 0))
                            break;
                        if (inParentheses && c == '(')
                            depth++;
                        else if (inParentheses && c == ')')
                            depth--;
                    }
                    else if (q != '\0') { if (c == q) q = '\0'; }
                    else if (c == '"' || c == '\'') q = c;
                    else if (c == '(') depth++;
                    else if (c == ')') depth--;
                    else if (depth <= 0 && (c == ',' || c == ';')) break;
                    this.pos++;
                }
                if (q != '\0' || depth > 0)
                    throw this.Error(q != '\0' ? "Missing closing quote." : "Missing closing ).");
                return this.text.Substring(valueStart, Math.Min(this.pos, this.text.Length) - valueStart).Trim();
            }

            /// <summary>
            /// The text before the { of a block statement.
            /// </summary>
            private string ReadHeader(string statement)
            {
                int start = this.pos;
                char q = '\0';
                while (!this.AtEnd)
                {
                    char c = this.Peek;
                    if (c == '`') { this.pos += 2; continue; }
                    if (q != '\0') { if (c == q) q = '\0'; }
                    else if (c == '"' || c == '\'') q = c;
                    else if (c == '{') break;
                    else if (c == ';' || c == '}') throw this.Error($"Expected {{ after {statement}.");
                    this.pos++;
                }
                if (this.AtEnd)
                    throw this.Error($"Expected {{ after {statement}.");
                var header = this.text.Substring(start, this.pos - start).Trim();
                if (header.Length == 0)
                    throw this.Error($"Missing value after {statement}.");
                return header;
            }

            private string ReadUntilSemicolon()
            {
                int start = this.pos;
                char q = '\0';
                while (!this.AtEnd && (q != '\0' || this.Peek != ';'))
                {
                    char c = this.Peek;
                    if (c == '`') { this.pos += 2; continue; }
                    if (q != '\0') { if (c == q) q = '\0'; }
                    else if (c == '"' || c == '\'') q = c;
                    else if (c == '{' || c == '}') break;
                    this.pos++;
                }
                if (this.AtEnd || this.Peek != ';')
                    throw this.Error("Missing ;.");
                var result = this.text.Substring(start, this.pos - start).Trim();
                this.pos++;
                return result;
            }

            private string ReadWord()
            {
                int start = this.pos;
                while (!this.AtEnd)
                {
                    char c = this.Peek;
                    if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.')
                        this.pos++;
                    else if (c == ':' && this.pos + 1 < this.text.Length && this.text[this.pos + 1] == ':')
                        this.pos += 2;
                    else
                        break;
                }
                return this.text.Substring(start, this.pos - start);
            }

            private void SkipSpaces()
            {
                while (!this.AtEnd && char.IsWhiteSpace(this.Peek))
                    this.pos++;
            }

            private void SkipTrivia()
            {
                while (true)
                {
                    this.SkipSpaces();
                    if (this.Peek != '#')
                        return;
                    while (!this.AtEnd && this.Peek != '\n')
                        this.pos++;
                }
            }

            private int LineNumber
            {
                get
                {
                    int line = 1;
                    for (int i = 0; i < this.pos && i < this.text.Length; i++)
                    {
                        if (this.text[i] == '\n')
                            line++;
                    }
                    return line;
                }
            }

            private ScriptSyntaxException Error(string message) => new ScriptSyntaxException(message, this.LineNumber);
        }
    }
}
