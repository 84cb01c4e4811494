// Replacement for the outside Privobex.Web library: a list of choices, each a link with a title
// and a description (used by the "select a type" dialogs).
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public class PickList : Element
    {
        public PickList(params PickListItem[] items) : this((IEnumerable<PickListItem>)items)
        {
        }
        public PickList(IEnumerable<PickListItem> items) : base("ul")
        {
            this.Classes.Add("pick-list");
            this.Items.AddRange(items ?? Enumerable.Empty<PickListItem>());
        }

        public List<PickListItem> Items { get; } = new List<PickListItem>();

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Controls.Clear();
            this.Controls.AddRange(this.Items);
            base.WriteHtml(writer);
        }
    }

    public class PickListItem : Li
    {
        public PickListItem(string url, string title, string description = null)
            : base(new A(url, new Span(title) { Class = "title" }, new Span(description) { Class = "description", Visible = !string.IsNullOrEmpty(description) }))
        {
            this.Url = url;
            this.Title = title;
            this.Description = description;
        }

        public string Url { get; }
        public string Title { get; }
        public string Description { get; }
    }
}
