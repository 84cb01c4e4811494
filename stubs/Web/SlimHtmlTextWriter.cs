// Replacement for the outside Privobex.Web library: a plain HTML text writer over a TextWriter.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

namespace Privobex.Web
{
    public sealed class SlimHtmlTextWriter : TextWriter
    {
        private readonly TextWriter inner;
        private readonly Stack<string> openTags = new Stack<string>();
        private bool inStartTag;

        public SlimHtmlTextWriter(TextWriter inner) => this.inner = inner;

        public override Encoding Encoding => this.inner.Encoding;

        /// <summary>Whether indenting is off; this writer never indents, so it only keeps the setting.</summary>
        public bool DisableFormatting { get; set; }

        public override void Write(char value)
        {
            this.CloseStartTag();
            this.inner.Write(value);
        }
        public override void Write(string value)
        {
            this.CloseStartTag();
            this.inner.Write(value);
        }

        /// <summary>Writes text HTML-encoded.</summary>
        public void WriteEncodedText(string text) => this.Write(HttpUtility.HtmlEncode(text));

        public void WriteStartTag(string tagName)
        {
            this.CloseStartTag();
            this.inner.Write('<');
            this.inner.Write(tagName);
            this.openTags.Push(tagName);
            this.inStartTag = true;
        }
        public void WriteAttribute(string name, string value)
        {
            if (!this.inStartTag || value == null)
                return;
            this.inner.Write(' ');
            this.inner.Write(name);
            this.inner.Write("=\"");
            this.inner.Write(HttpUtility.HtmlAttributeEncode(value));
            this.inner.Write('"');
        }
        public void WriteEndTag()
        {
            this.CloseStartTag();
            this.inner.Write("</" + this.openTags.Pop() + ">");
        }
        /// <summary>Ends an element that has no content or end tag (such as input).</summary>
        public void WriteSelfClosingEnd()
        {
            this.inner.Write(" />");
            this.inStartTag = false;
            this.openTags.Pop();
        }

        private void CloseStartTag()
        {
            if (this.inStartTag)
            {
                this.inStartTag = false;
                this.inner.Write('>');
            }
        }

        public override void Flush() => this.inner.Flush();
    }
}
