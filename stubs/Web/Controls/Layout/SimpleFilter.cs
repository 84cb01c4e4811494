// Replacement for the outside Privobex.Web library: filter lists bound to query string
// arguments. Each list shows the value of its argument in the request, and choosing another
// value reloads the page with the argument changed (an empty value removes it).
using System.Collections;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;

namespace Privobex.Web.Controls.Layout
{
    public class SimpleFilter : Element, IEnumerable<KeyValuePair<string, ISimpleControl>>
    {
        private readonly List<KeyValuePair<string, ISimpleControl>> filters = new List<KeyValuePair<string, ISimpleControl>>();

        /// <param name="target">The content that the filter narrows (it is reloaded with the page).</param>
        public SimpleFilter(ISimpleControl target) : base("script")
        {
            this.Target = target;
        }

        public ISimpleControl Target { get; }

        public SimpleFilter Add(string argumentName, ISimpleControl control)
        {
            if (control != null)
                this.filters.Add(new KeyValuePair<string, ISimpleControl>(argumentName, control));
            return this;
        }

        public IEnumerator<KeyValuePair<string, ISimpleControl>> GetEnumerator() => this.filters.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible || this.filters.Count == 0)
                return;

            var query = HttpContext.Current?.Request.QueryString;
            var ids = new Dictionary<string, string>();
            foreach (var f in this.filters)
            {
                var value = query?[f.Key];
                if (value != null)
                {
                    // the list shows the value the page is filtered by
                    var selected = f.Value.GetType().GetProperty("SelectedValue");
                    if (selected != null && selected.CanWrite && selected.PropertyType == typeof(string))
                        selected.SetValue(f.Value, value);
                }
                if (f.Value is Element e)
                    ids[e.ID] = f.Key;
            }

            writer.Write("<script type=\"text/javascript\">(function(){var f=");
            writer.Write(JsonConvert.SerializeObject(ids, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }));
            writer.Write(";function bind(){for(var id in f)(function(id,name){var el=document.getElementById(id);if(!el)return;el.addEventListener('change',function(){"
                + "var q=new URLSearchParams(window.location.search);if(el.value)q.set(name,el.value);else q.delete(name);var s=q.toString();"
                + "window.location.href=window.location.pathname+(s?'?'+s:'');});})(id,f[id]);}"
                + "if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',bind);else bind();})();</script>");
        }
    }
}
