// Replacement for the outside Privobex library: a regular expression built on first use.
using System;
using System.Text.RegularExpressions;

namespace Privobex
{
    public sealed class LazyRegex
    {
        private readonly Lazy<Regex> regex;

        public LazyRegex(string pattern, RegexOptions options = RegexOptions.None) => this.regex = new Lazy<Regex>(() => new Regex(pattern, options));

        public Regex Regex => this.regex.Value;

        public bool IsMatch(string input) => this.Regex.IsMatch(input);
        public Match Match(string input) => this.Regex.Match(input);
        public MatchCollection Matches(string input) => this.Regex.Matches(input);
        public string Replace(string input, string replacement) => this.Regex.Replace(input, replacement);
        public string Replace(string input, MatchEvaluator evaluator) => this.Regex.Replace(input, evaluator);
        public string[] Split(string input) => this.Regex.Split(input);
    }
}
