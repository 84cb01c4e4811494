// Stand-in for the OtterScript execution engine (outside library): runtime values, variable names and
// the processed strings that substitute variables ($name, $(name), @name, %name, @(list) and %(map)
// literals; ` escapes the next character). See README.md "Stand-ins".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine
{
    public enum RuntimeValueType
    {
        Scalar,
        Vector,
        Map
    }

    /// <summary>
    /// A failure while running a script (an unknown variable, a bad value...). The executer logs its
    /// message as an error and stops.
    /// </summary>
    public class ExecutionFailureException : Exception
    {
        public ExecutionFailureException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A scalar (string), vector (list) or map value.
    /// </summary>
    public sealed class RuntimeValue
    {
        private readonly string scalar;
        private readonly IReadOnlyList<RuntimeValue> vector;
        private readonly IReadOnlyDictionary<string, RuntimeValue> map;

        public RuntimeValue(string value)
        {
            this.ValueType = RuntimeValueType.Scalar;
            this.scalar = value ?? string.Empty;
        }
        public RuntimeValue(IEnumerable<RuntimeValue> values)
        {
            this.ValueType = RuntimeValueType.Vector;
            this.vector = (values ?? Enumerable.Empty<RuntimeValue>()).ToList().AsReadOnly();
        }
        public RuntimeValue(IDictionary<string, RuntimeValue> values)
        {
            this.ValueType = RuntimeValueType.Map;
            this.map = new Dictionary<string, RuntimeValue>(values ?? new Dictionary<string, RuntimeValue>(), StringComparer.OrdinalIgnoreCase);
        }

        public RuntimeValueType ValueType { get; }

        public static implicit operator RuntimeValue(string value) => new RuntimeValue(value);

        /// <summary>
        /// The scalar text; a vector or map is written as its OtterScript literal.
        /// </summary>
        public string AsString()
        {
            switch (this.ValueType)
            {
                case RuntimeValueType.Vector:
                    return "@(" + string.Join(", ", this.vector.Select(v => v.AsString())) + ")";
                case RuntimeValueType.Map:
                    return "%(" + string.Join(", ", this.map.Select(p => p.Key + ": " + p.Value.AsString())) + ")";
                default:
                    return this.scalar;
            }
        }

        /// <summary>
        /// The items of a vector; a scalar is a list of itself; a map gives null.
        /// </summary>
        public IEnumerable<RuntimeValue> AsEnumerable()
        {
            if (this.ValueType == RuntimeValueType.Vector)
                return this.vector;
            if (this.ValueType == RuntimeValueType.Scalar)
                return new[] { this };
            return null;
        }

        public IReadOnlyDictionary<string, RuntimeValue> AsDictionary() => this.map;

        public override string ToString() => this.AsString();
    }

    /// <summary>
    /// A variable's name and kind: $scalar, @vector or %map.
    /// </summary>
    public sealed class RuntimeVariableName : IEquatable<RuntimeVariableName>
    {
        public RuntimeVariableName(string name, RuntimeValueType type)
        {
            if (!IsLegalVariableName(name))
                throw new ArgumentException($"\"{name}\" is not a valid variable name.", nameof(name));

            this.Name = name;
            this.Type = type;
        }

        public string Name { get; }
        public RuntimeValueType Type { get; }

        /// <summary>
        /// Letters, digits, underscores, hyphens and dots.
        /// </summary>
        public static bool IsLegalVariableName(string name) => !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.');

        public static char GetSigil(RuntimeValueType type) => type == RuntimeValueType.Vector ? '@' : type == RuntimeValueType.Map ? '%' : '$';

        /// <summary>
        /// Parses $name, @name, %name or $(name); null when it is not one.
        /// </summary>
        public static RuntimeVariableName TryParse(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2)
                return null;

            RuntimeValueType type;
            switch (text[0])
            {
                case '$': type = RuntimeValueType.Scalar; break;
                case '@': type = RuntimeValueType.Vector; break;
                case '%': type = RuntimeValueType.Map; break;
                default: return null;
            }

            var name = text.Substring(1);
            if (name.StartsWith("(") && name.EndsWith(")"))
                name = name.Substring(1, name.Length - 2);

            return IsLegalVariableName(name) ? new RuntimeVariableName(name, type) : null;
        }

        public static RuntimeVariableName Parse(string text) => TryParse(text) ?? throw new FormatException($"\"{text}\" is not a variable name.");

        public bool Equals(RuntimeVariableName other) => other != null && other.Type == this.Type && string.Equals(other.Name, this.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as RuntimeVariableName);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name) ^ (int)this.Type;
        public override string ToString() => GetSigil(this.Type) + this.Name;
    }

    /// <summary>
    /// Text with variable references, evaluated against a variable context.
    /// </summary>
    public sealed class ProcessedString
    {
        // Each part is either literal text (string) or a variable reference (RuntimeVariableName).
        private readonly List<object> parts;

        private ProcessedString(string text, List<object> parts)
        {
            this.Text = text;
            this.parts = parts;
        }

        public string Text { get; }

        public static ProcessedString Parse(string text)
        {
            text = text ?? string.Empty;
            var parts = new List<object>();
            var literal = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '`' && i + 1 < text.Length)
                {
                    literal.Append(text[i + 1]);
                    i += 2;
                }
                else if (c == '$' && TryReadVariable(text, i, out var name, out int end))
                {
                    if (literal.Length > 0)
                        parts.Add(literal.ToString());
                    literal.Clear();
                    parts.Add(new RuntimeVariableName(name, RuntimeValueType.Scalar));
                    i = end;
                }
                else
                {
                    literal.Append(c);
                    i++;
                }
            }

            if (literal.Length > 0)
                parts.Add(literal.ToString());

            return new ProcessedString(text, parts);
        }

        /// <summary>
        /// A whole @(...) or %(...) literal gives a vector or map, a whole @name or %name gives that
        /// variable's value; anything else is a scalar with its $variables substituted. An unknown
        /// variable throws <see cref="ExecutionFailureException"/>.
        /// </summary>
        public async Task<RuntimeValue> EvaluateValueAsync(IVariableEvaluationContext context)
        {
            var trimmed = this.Text.Trim();
            if (trimmed.Length >= 3 && (trimmed[0] == '@' || trimmed[0] == '%') && trimmed[1] == '(' && trimmed[trimmed.Length - 1] == ')')
            {
                var items = SplitTopLevel(trimmed.Substring(2, trimmed.Length - 3), ',');
                if (trimmed[0] == '@')
                {
                    var values = new List<RuntimeValue>();
                    foreach (var item in items)
                        values.Add(await Parse(Unquote(item)).EvaluateValueAsync(context).ConfigureAwait(false));
                    return new RuntimeValue(values);
                }
                else
                {
                    var values = new Dictionary<string, RuntimeValue>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in items)
                    {
                        int colon = item.IndexOf(':');
                        if (colon <= 0)
                            throw new ExecutionFailureException($"Invalid map entry \"{item}\" in {trimmed}.");
                        values[Unquote(item.Substring(0, colon))] = await Parse(Unquote(item.Substring(colon + 1))).EvaluateValueAsync(context).ConfigureAwait(false);
                    }
                    return new RuntimeValue(values);
                }
            }

            if (trimmed.Length > 1 && (trimmed[0] == '@' || trimmed[0] == '%'))
            {
                var varName = RuntimeVariableName.TryParse(trimmed);
                if (varName != null)
                    return await GetVariableAsync(context, varName).ConfigureAwait(false);
            }

            var sb = new StringBuilder();
            foreach (var part in this.parts)
            {
                if (part is RuntimeVariableName name)
                    sb.Append((await GetVariableAsync(context, name).ConfigureAwait(false)).AsString());
                else
                    sb.Append((string)part);
            }
            return new RuntimeValue(sb.ToString());
        }

        public override string ToString() => this.Text;

        private static async Task<RuntimeValue> GetVariableAsync(IVariableEvaluationContext context, RuntimeVariableName name)
        {
            var value = context == null ? null : await context.TryGetVariableValueAsync(name).ConfigureAwait(false);
            return value ?? throw new ExecutionFailureException($"Could not resolve variable {name}.");
        }

        /// <summary>
        /// In this stub, $Name(args) is read as the variable $Name followed by the literal text
        /// (args), so that variable is looked up in the context, whereas the real engine calls the
        /// variable function Name with those arguments.
        /// </summary>
        private static bool TryReadVariable(string text, int index, out string name, out int end)
        {
            name = null;
            end = index;
            int i = index + 1;
            if (i < text.Length && text[i] == '(')
            {
                int close = text.IndexOf(')', i);
                if (close < 0 || !RuntimeVariableName.IsLegalVariableName(text.Substring(i + 1, close - i - 1)))
                    return false;
                name = text.Substring(i + 1, close - i - 1);
                end = close + 1;
                return true;
            }

            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                i++;
            if (i == index + 1)
                return false;
            name = text.Substring(index + 1, i - index - 1);
            end = i;
            return true;
        }

        /// <summary>
        /// Removes the quotes around a "double" (variables kept) or 'single' (literal) quoted text.
        /// </summary>
        internal static string Unquote(string text)
        {
            text = text.Trim();
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                return text.Substring(1, text.Length - 2).Replace("`\"", "\"");
            if (text.Length >= 2 && text[0] == '\'' && text[text.Length - 1] == '\'')
                return EscapeLiteral(text.Substring(1, text.Length - 2));
            return text;
        }

        /// <summary>
        /// Escapes text so that it evaluates to itself.
        /// </summary>
        internal static string EscapeLiteral(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == '$' || c == '@' || c == '%' || c == '`')
                    sb.Append('`');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits at the separator outside quotes and parentheses; items are trimmed, empty ones dropped.
        /// </summary>
        internal static List<string> SplitTopLevel(string text, char separator)
        {
            var items = new List<string>();
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '`')
                {
                    i++;
                    continue;
                }
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '"' || c == '\'')
                    quote = c;
                else if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (c == separator && depth == 0)
                {
                    items.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            items.Add(text.Substring(start).Trim());
            items.RemoveAll(string.IsNullOrEmpty);
            return items;
        }
    }
}
