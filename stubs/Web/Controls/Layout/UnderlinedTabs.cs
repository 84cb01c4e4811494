// Replacement for the outside Privobex.Web library: a row of tabs, each a link to a page; the
// selected one is underlined.
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public class UnderlinedTabs : Ul
    {
        public UnderlinedTabs(params Tab[] tabs) : base((object[])tabs)
        {
            this.Classes.Add("underlined-tabs");
        }
        public UnderlinedTabs(System.Collections.Generic.IEnumerable<Tab> tabs) : this(System.Linq.Enumerable.ToArray(tabs))
        {
        }

        /// <summary>Adds a tab linking to <paramref name="url"/>.</summary>
        public void Add(string text, string url, bool selected = false) => this.Controls.Add(new Tab(text, url, selected));
    }

    public class Tab : Li
    {
        /// <remarks>isActive and isSelected are other names of selected that some pages use.</remarks>
        public Tab(string text, string url, bool selected = false, bool isActive = false, bool isSelected = false) : base(new A(url, text))
        {
            this.Selected = selected || isActive || isSelected;
        }
        public Tab(A link, bool selected = false) : base(link)
        {
            this.Selected = selected;
        }

        public bool Selected
        {
            get => this.Classes.Contains("selected");
            set
            {
                this.Classes.Remove("selected");
                if (value)
                    this.Classes.Add("selected");
            }
        }
    }
}
