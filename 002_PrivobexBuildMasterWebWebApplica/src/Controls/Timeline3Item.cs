/*
 * A list item holding a title and a nested list of entries, plus a status. Its lowercased status
 * name is added as a CSS class during initialization, so Status must be set before then; later
 * changes are not reflected. Title sets both the visible text and the tooltip attribute, and
 * entries can come from the constructors or from AddItems later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal class Timeline3Item : Li
    {
        private Div divTitle;
        private Ul ulItems;

        public Timeline3Item()
        {
            Status = BuildMaster.Web.Controls.StatusType.NotApplicable;
            divTitle = new Div { Class = "title" };
            ulItems = new Ul();
            Controls.Add(divTitle, new Div(ulItems) { Class = "items" });
        }
        public Timeline3Item(IEnumerable<Li> items)
            : this()
        {
            if (items == null)
                throw new ArgumentNullException("items");

            ulItems.Controls.Add(items.ToArray());
        }
        public Timeline3Item(params Li[] items)
            : this((IEnumerable<Li>)items)
        {
        }

        public string Title
        {
            get { return this.divTitle.InnerText; }
            set 
            {
                this.divTitle.InnerText = value;
                this.divTitle.Attributes["title"] = value;
            }
        }
        public IEnumerable<Li> Items
        {
            get { return this.ulItems.Controls.OfType<Li>(); }
        }
        public BuildMaster.Web.Controls.StatusType Status { get; set; }

        public void AddItems(IEnumerable<Li> items)
        {
            if (items == null)
                throw new ArgumentNullException("items");

            this.ulItems.Controls.Add(items.ToArray());
        }
        public void AddItems(params Li[] items)
        {
            // The cast selects the IEnumerable overload; without it the call would bind back to
            // this params overload and recurse forever.
            this.AddItems((IEnumerable<Li>)items);
        }

        protected override async System.Threading.Tasks.Task InitializeAsync()
        {
            await base.InitializeAsync();
            this.Classes.Add(this.Status.ToString().ToLowerInvariant());
        }
    }
}
