// Replacement for the outside Privobex.Web library: content that the browser brings up to date
// every RefreshInterval milliseconds by loading the page again and taking the same element from it.
using Newtonsoft.Json;

namespace Privobex.Web.Controls
{
    public class AjaxContentRenderer : Element
    {
        public AjaxContentRenderer(params object[] content) : base("div", content)
        {
        }

        /// <summary>Milliseconds between refreshes; 0 or less: never.</summary>
        public int RefreshInterval { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            var id = this.ID;
            base.WriteHtml(writer);
            if (this.RefreshInterval <= 0)
                return;

            writer.Write("<script type=\"text/javascript\">(function(){var id=");
            writer.Write(JsonConvert.SerializeObject(id, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }));
            writer.Write(";setInterval(function(){var x=new XMLHttpRequest();x.open('GET',window.location.href);x.onload=function(){if(x.status!==200)return;"
                + "var d=new DOMParser().parseFromString(x.responseText,'text/html');var n=d.getElementById(id),o=document.getElementById(id);if(n&&o)o.innerHTML=n.innerHTML;};x.send();},");
            writer.Write(this.RefreshInterval.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.Write(");})();</script>");
        }
    }
}
