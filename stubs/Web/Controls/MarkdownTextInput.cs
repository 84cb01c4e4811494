// Replacement for the outside Privobex.Web library: a text area for Markdown, and the conversion of
// Markdown to HTML that pages use to show such text (a plain subset: headings, paragraphs, line
// breaks, lists, code spans, emphasis and links; all other text is HTML-encoded).
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Privobex.Web.Controls
{
    public class MarkdownTextInput : AhTextArea
    {
        public MarkdownTextInput()
        {
            this.Rows = 5;
        }

        /// <summary>The Markdown text.</summary>
        public string Text
        {
            get => this.Value;
            set => this.Value = value;
        }

        /// <summary>The HTML of <paramref name="markdown"/>; empty for null or blank text.</summary>
        public static string ConvertToHtml(string markdown)
        {
            if (string.IsNullOrWhiteSpace(markdown))
                return string.Empty;

            var html = new StringBuilder();
            var blocks = Regex.Split(markdown.Replace("\r\n", "\n").Trim('\n'), @"\n\s*\n");
            foreach (var block in blocks)
            {
                var lines = block.Split('\n');
                var heading = Regex.Match(block, @"^(#{1,6})\s+(.*)$");
                if (lines.Length == 1 && heading.Success)
                {
                    var level = heading.Groups[1].Length;
                    html.Append($"<h{level}>{Inline(heading.Groups[2].Value)}</h{level}>");
                }
                else if (lines.All(l => Regex.IsMatch(l, @"^\s*[-*+]\s+")))
                {
                    html.Append("<ul>");
                    foreach (var line in lines)
                        html.Append("<li>").Append(Inline(Regex.Replace(line, @"^\s*[-*+]\s+", ""))).Append("</li>");
                    html.Append("</ul>");
                }
                else if (lines.All(l => Regex.IsMatch(l, @"^\s*\d+\.\s+")))
                {
                    html.Append("<ol>");
                    foreach (var line in lines)
                        html.Append("<li>").Append(Inline(Regex.Replace(line, @"^\s*\d+\.\s+", ""))).Append("</li>");
                    html.Append("</ol>");
                }
                else
                {
                    html.Append("<p>").Append(string.Join("<br />", lines.Select(Inline))).Append("</p>");
                }
            }
            return html.ToString();
        }

        private static string Inline(string text)
        {
            var s = HttpUtility.HtmlEncode(text);
            s = Regex.Replace(s, @"`([^`]+)`", "<code>$1</code>");
            s = Regex.Replace(s, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
            s = Regex.Replace(s, @"(?<![*\w])\*(?!\s)(.+?)(?<!\s)\*(?![*\w])", "<em>$1</em>");
            s = Regex.Replace(s, @"\[([^\]]+)\]\(((?:https?://|/)[^)\s]+)\)", "<a href=\"$2\">$1</a>");
            return s;
        }
    }
}
