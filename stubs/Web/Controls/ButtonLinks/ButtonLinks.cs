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

        /// <summary>The button's color (a CSS class).</summary>
        public ButtonColor Color
        {
            set
            {
                foreach (var name in Enum.GetNames(typeof(ButtonColor)))
                    this.Classes.Remove(name.ToLowerInvariant());
                this.Classes.Add(value.ToString().ToLowerInvariant());
            }
        }

        /// <summary>A filled button rather than an outlined one.</summary>
        public bool Solid
        {
            get => this.Classes.Contains("solid");
            set
            {
                this.Classes.Remove("solid");
                if (value)
                    this.Classes.Add("solid");
            }
        }
    }

    public class PostBackButtonLink : ButtonLink
    {
        public PostBackButtonLink() : base()
        {
        }
        public PostBackButtonLink(string text, Action action) : base()
        {
            this.InnerText = text;
            this.Click = action;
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

    /// <summary>Opens a URL in a modal dialog; closing it reloads this page (as a <see cref="ModalHyperLink"/>'s does).</summary>
    public class OpenModalButtonLink : ButtonLink
    {
        public OpenModalButtonLink()
        {
        }
        public OpenModalButtonLink(string href, params object[] content) : base(href, content)
        {
        }

        public bool RefreshOnClose { get; set; }
        /// <summary>What to show again after the action or dialog (a control or a PartialRenderDirective); the page is reloaded.</summary>
        public object UpdateOnClose { get; set; }
        /// <summary>Size of the dialog in pixels; 0 leaves the default size.</summary>
        public int ModalWidth { get; set; }
        public int ModalHeight { get; set; }
        /// <summary>The URL to go to when the dialog closes, instead of reloading this page.</summary>
        public string RedirectToOnClose { get; set; }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            this.Attributes["onclick"] = ModalHyperLink.OpenModalScript(this.ModalWidth, this.ModalHeight, this.RedirectToOnClose, this.RefreshOnClose || this.UpdateOnClose != null);
            base.WriteAttributes(writer);
        }
    }

    /// <summary>Closes the modal dialog this page is shown in.</summary>
    public class CloseModalButtonLink : ButtonLink
    {
        public CloseModalButtonLink() : base("#", "Cancel")
        {
        }
        public CloseModalButtonLink(string text) : base("#", text)
        {
        }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            this.Attributes["onclick"] = "return PrivobexWeb.closeModal();";
            base.WriteAttributes(writer);
        }
    }

    public class ActionButtonLink : ActionHyperLink
    {
        public ActionButtonLink(ActionHandlerDirective action, params object[] content) : base(action, content)
        {
            this.Classes.Add("button");
        }
        public ActionButtonLink() : base()
        {
            this.Classes.Add("button");
        }

        /// <summary>The button's color (a CSS class).</summary>
        public ButtonColor Color
        {
            set
            {
                foreach (var name in Enum.GetNames(typeof(ButtonColor)))
                    this.Classes.Remove(name.ToLowerInvariant());
                this.Classes.Add(value.ToString().ToLowerInvariant());
            }
        }

        /// <summary>A filled button rather than an outlined one.</summary>
        public bool Solid
        {
            get => this.Classes.Contains("solid");
            set
            {
                this.Classes.Remove("solid");
                if (value)
                    this.Classes.Add("solid");
            }
        }
    }
}
