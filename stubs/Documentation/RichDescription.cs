// Stand-in for the outside Privobex.Documentation library: descriptions made of text and highlighted
// parts, written as plain text or HTML. Only the members the project calls.
using System;
using System.Linq;
using System.Text;
using System.Web;

namespace Privobex.Documentation
{
    /// <summary>
    /// A description made of parts: strings, <see cref="Hilite"/>s, or other objects (written with ToString()).
    /// </summary>
    public class RichDescription
    {
        public RichDescription(params object[] parts) => this.Parts = (parts ?? new object[0]).Where(p => p != null).ToArray();

        public object[] Parts { get; }

        public string ToHtml()
        {
            var sb = new StringBuilder();
            foreach (var part in this.Parts)
            {
                if (part is Hilite hilite)
                    sb.Append(hilite.ToHtml());
                else if (part is RichDescription rich)
                    sb.Append(rich.ToHtml());
                else
                    sb.Append(HttpUtility.HtmlEncode(part.ToString()));
            }
            return sb.ToString();
        }

        public override string ToString() => string.Concat(this.Parts.Select(p => p.ToString()));
    }

    /// <summary>
    /// A highlighted value inside a <see cref="RichDescription"/>.
    /// </summary>
    public sealed class Hilite
    {
        public Hilite(string text) => this.Text = text;

        public string Text { get; }

        public string ToHtml() => "<span class=\"hilite\">" + HttpUtility.HtmlEncode(this.Text ?? string.Empty) + "</span>";
        public override string ToString() => this.Text ?? string.Empty;
    }

    /// <summary>
    /// A short description and an optional longer one.
    /// </summary>
    public sealed class ExtendedRichDescription
    {
        public ExtendedRichDescription(RichDescription shortDescription, RichDescription longDescription = null)
        {
            this.ShortDescription = shortDescription ?? throw new ArgumentNullException(nameof(shortDescription));
            this.LongDescription = longDescription;
        }

        public RichDescription ShortDescription { get; }
        public RichDescription LongDescription { get; }

        public override string ToString() => this.LongDescription == null ? this.ShortDescription.ToString() : this.ShortDescription + " " + this.LongDescription;
    }
}
