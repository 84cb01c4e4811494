/*
 * Renders any sequence of items as a pick list inside a div, turning each item into a PickListItem
 * through caller-supplied delegates for URL, title, description and an optional CSS class. The
 * static Create helper sets the same properties in one call. The list is built during asynchronous
 * initialization, so every property must be set before that runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.Controls
{
    public class ItemPickList<T> : Div
    {
        public ItemPickList() : base()
        {
        }

        public Func<T, string> GetItemTitle { get; set; }
        public Func<T, string> GetItemDescription { get; set; }
        public Func<T, string> GetItemIconUrl { get; set; }
        public Func<T, string> GetItemNavigateUrl { get; set; }
        public Func<T, string> GetAdditionalCssClass { get; set; }
        public IEnumerable<T> ItemCollectionSource { get; set; }
        public bool NavigateParent { get; set; }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // A null source leaves the div empty instead of throwing, while an empty source still
            // adds a PickList with no items.
            if (this.ItemCollectionSource == null)
                return;

            // The URL, title and description delegates are invoked without null checks, so all
            // three must be set whenever the source has items; only the CSS class delegate may be
            // left null.
            this.Controls.Add(new PickList(
                from s in this.ItemCollectionSource
                select new PickListItem(this.GetItemNavigateUrl(s), this.GetItemTitle(s), this.GetItemDescription(s)) { Classes = { this.GetAdditionalCssClass?.Invoke(s) } }
            ));
        }
    }

    internal static class ItemPickList
    {
        public static ItemPickList<T> Create<T>(IEnumerable<T> itemSource = null, Func<T, string> getItemTitle = null, Func<T, string> getItemDescription = null, Func<T, string> getItemNavigateUrl = null, Func<T, string> getAdditionalCssClass = null) 
        {
            return new ItemPickList<T>
            {
                ItemCollectionSource = itemSource,
                GetItemTitle = getItemTitle,
                GetItemDescription = getItemDescription,
                GetItemNavigateUrl = getItemNavigateUrl,
                GetAdditionalCssClass = getAdditionalCssClass
            };
        }
    }
}
