// Stand-in for the OtterScript execution engine (outside library): the condition of an if statement.
// Supports a == b, a != b, &&, ||, ! and parentheses; a lone value must be true or false.
// See README.md "Stand-ins".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine
{
    public sealed class Predicate
    {
        private readonly string op;
        private readonly List<Predicate> operands;
        private readonly string left;
        private readonly string right;

        private Predicate(string text, string op, List<Predicate> operands = null, string left = null, string right = null)
        {
            this.Text = text;
            this.op = op;
            this.operands = operands;
            this.left = left;
            this.right = right;
        }

        public string Text { get; }

        /// <summary>
        /// Parses the condition text; throws <see cref="FormatException"/> when it is empty or malformed.
        /// </summary>
        public static Predicate Parse(string text)
        {
            var t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
                throw new FormatException("Missing condition.");

            if (t[0] == '(' && MatchingParen(t, 0) == t.Length - 1)
                return Wrap(text, Parse(t.Substring(1, t.Length - 2)));

            foreach (var logical in new[] { "||", "&&" })
            {
                var pieces = SplitOn(t, logical);
                if (pieces.Count > 1)
                    return new Predicate(t, logical, pieces.Select(Parse).ToList());
            }

            if (t[0] == '!' && !t.StartsWith("!="))
                return new Predicate(t, "!", new List<Predicate> { Parse(t.Substring(1)) });

            foreach (var comparison in new[] { "==", "!=" })
            {
                var pieces = SplitOn(t, comparison);
                if (pieces.Count == 2)
                    return new Predicate(t, comparison, left: ProcessedString.Unquote(pieces[0]), right: ProcessedString.Unquote(pieces[1]));
                if (pieces.Count > 2)
                    throw new FormatException($"Invalid condition \"{t}\".");
            }

            return new Predicate(t, null, left: ProcessedString.Unquote(t));
        }

        public async Task<bool> EvaluateAsync(IVariableEvaluationContext context)
        {
            switch (this.op)
            {
                case "||":
                    foreach (var p in this.operands)
                    {
                        if (await p.EvaluateAsync(context).ConfigureAwait(false))
                            return true;
                    }
                    return false;
                case "&&":
                    foreach (var p in this.operands)
                    {
                        if (!await p.EvaluateAsync(context).ConfigureAwait(false))
                            return false;
                    }
                    return true;
                case "!":
                    return !await this.operands[0].EvaluateAsync(context).ConfigureAwait(false);
                case "==":
                case "!=":
                    var a = (await ProcessedString.Parse(this.left).EvaluateValueAsync(context).ConfigureAwait(false)).AsString();
                    var b = (await ProcessedString.Parse(this.right).EvaluateValueAsync(context).ConfigureAwait(false)).AsString();
                    return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) == (this.op == "==");
                default:
                    var value = (await ProcessedString.Parse(this.left).EvaluateValueAsync(context).ConfigureAwait(false)).AsString();
                    if (bool.TryParse(value, out bool result))
                        return result;
                    throw new ExecutionFailureException($"The condition \"{this.Text}\" evaluated to \"{value}\", which is neither true nor false.");
            }
        }

        public override string ToString() => this.Text;

        private static Predicate Wrap(string text, Predicate inner) => new Predicate(text.Trim(), inner.op, inner.operands, inner.left, inner.right);

        private static int MatchingParen(string text, int open)
        {
            int depth = 0;
            char quote = '\0';
            for (int i = open; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '`') { i++; continue; }
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '"' || c == '\'') quote = c;
                else if (c == '(') depth++;
                else if (c == ')' && --depth == 0) return i;
            }
            return -1;
        }

        private static List<string> SplitOn(string text, string op)
        {
            var pieces = new List<string>();
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '`') { i++; continue; }
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '"' || c == '\'') quote = c;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (depth == 0 && string.CompareOrdinal(text, i, op, 0, op.Length) == 0)
                {
                    pieces.Add(text.Substring(start, i - start).Trim());
                    i += op.Length - 1;
                    start = i + 1;
                }
            }
            pieces.Add(text.Substring(start).Trim());
            if (pieces.Count > 1 && pieces.Any(string.IsNullOrEmpty))
                throw new FormatException($"Invalid condition \"{text}\".");
            return pieces;
        }
    }
}
