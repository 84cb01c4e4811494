/*
 * Unordered list of Timeline3Item entries. Its classes encode the item count and whether triangles
 * show, and a client script makes each whole list item clickable. Items can be passed to the
 * constructor or added later through AddItems. InitializeAsync counts them when it runs, so the
 * classes reflect only items present at that point.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    [CodeDefinedControl]
    internal class Timeline3 : Ul
    {
        public bool DisplayTriangles { get; set; } = true;

        public Timeline3()
        {
            // The client script finds the list items through this id.
            this.ID = "timeline3";
        }

        public Timeline3(IEnumerable<Timeline3Item> items)
            : this()
        {
            if (items == null)
                throw new System.ArgumentNullException(nameof(items));

            this.Controls.Add(items.ToArray());
        }

        public IEnumerable<Timeline3Item> Items => this.Controls.OfType<Timeline3Item>();

        public void AddItems(IEnumerable<Timeline3Item> items)
        {
            if (items == null)
                throw new System.ArgumentNullException(nameof(items));

            this.Controls.Add(items.ToArray());
        }

        public void AddItems(params Timeline3Item[] items)
        {
            this.AddItems((IEnumerable<Timeline3Item>)items);
        }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // Only Timeline3Item children are counted; other controls, such as the script added
            // below, are not.
            var itemCount = this.Items.Count();

            this.Classes.Add("timeline3");
            if (!this.DisplayTriangles)
                this.Classes.Add("no-triangles");
            // Count class: 3 items give "e3", 0 give "e0", and 7 or more give "ex".
            this.Classes.Add("e" + (itemCount > 6 ? "x" : itemCount.ToString()));
            

            // Each li must contain exactly one anchor, or it is skipped. The anchor's onclick code
            // is wrapped in a function bound to the anchor, and the anchor's own onclick becomes
            // 'return false;'. A click anywhere on the li runs that function when onclick code
            // exists and stops if it returns falsy. Otherwise it navigates to the anchor's href
            // when there is one.
            this.Controls.Add(new RenderJQueryDocReadyDelegator(w =>
            {
                w.WriteLine("$('#{0} > li').each(function(){{", this.ID);
                w.WriteLine(" var $a = $(this).find('a'); if ($a.length != 1) return;");
                w.WriteLine(" var c = $a.attr('onclick'); $a.attr('onclick','return false;')");
                w.WriteLine(" var h = $a.attr('href');");
                w.WriteLine(" var o = $.proxy(new Function(c),$a[0]);");
                w.WriteLine(" $(this).css('cursor','pointer').click(function(){");
                w.WriteLine("  if (c && !o()) return; if (h) window.location=h;");
                w.WriteLine(" });");
                w.WriteLine("});");
            }));
        }
    }
}
