// Replacement for the outside Privobex.Web library: button links. A postback button posts the
// page's form to the page's own URL naming itself; the page then binds the inputs, validates
// them and runs the button's Click/ClickAsync.
using System;
using System.Threading.Tasks;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.ButtonLinks
{
    /// <summary>A link styled as a button.</summary>
    public class ButtonLink : A
    {
        public ButtonLink() : base() => this.Classes.Add("button");
        public ButtonLink(string href, params object[] content) : base(href, content) => this.Classes.Add("button");
    }

    public class PostBackButtonLink : ButtonLink
    {
        public PostBackButtonLink() : base()
        {
        }
        public PostBackButtonLink(string text, Action click) : base()
        {
            this.InnerText = text;
            this.Click = click;
        }

        public Action Click { get; set; }
        public Func<Task> ClickAsync { get; set; }

        internal async Task RunAsync()
        {
            this.Click?.Invoke();
            if (this.ClickAsync != null)
                await this.ClickAsync();
        }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            this.Href = "#";
            this.Attributes["onclick"] = "return PrivobexWeb.postBack('" + this.ID + "');";
            base.WriteAttributes(writer);
        }
    }

    /// <summary>Opens a URL in a modal dialog; closing it reloads this page.</summary>
    public class OpenModalButtonLink : ButtonLink
    {
        public OpenModalButtonLink(string href, params object[] content) : base(href, content)
        {
        }

        public bool RefreshOnClose { get; set; }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            this.Attributes["onclick"] = "return PrivobexWeb.openModal(this.href);";
            base.WriteAttributes(writer);
        }
    }

    /// <summary>Closes the modal dialog this page is shown in.</summary>
    public class CloseModalButtonLink : ButtonLink
    {
        public CloseModalButtonLink() : base("#", "Cancel")
        {
        }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            this.Attributes["onclick"] = "return PrivobexWeb.closeModal();";
            base.WriteAttributes(writer);
        }
    }
}
