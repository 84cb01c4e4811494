// Replacement for the outside Privobex.Web library: content shown or hidden in the browser as
// the value of another input changes (a checkbox checked or not, a list's selected value).
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Privobex.Web.Controls
{
    public class Hideable : Element, IEnumerable<Hideable.Condition>
    {
        private readonly List<Condition> conditions = new List<Condition>();

        public Hideable(params object[] content) : base("div", content)
        {
        }

        /// <summary>Shown while <paramref name="control"/>'s value is <paramref name="value"/> ("checked" for a checked checkbox).</summary>
        public static Condition ShowIf(Element control, string value) => new Condition(control, value, true);
        /// <summary>Hidden while <paramref name="control"/>'s value is <paramref name="value"/>.</summary>
        public static Condition HideIf(Element control, string value) => new Condition(control, value, false);
        public static Condition ShowIfChecked(Element checkbox) => ShowIf(checkbox, "checked");
        public static Condition HideIfChecked(Element checkbox) => HideIf(checkbox, "checked");

        /// <summary>Every condition must hold for the content to show.</summary>
        public void Add(Condition condition) => this.conditions.Add(condition);

        public IEnumerator<Condition> GetEnumerator() => this.conditions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            if (this.conditions.Count == 0)
            {
                base.WriteHtml(writer);
                return;
            }
            var id = this.ID;
            base.WriteHtml(writer);

            var list = new List<object>();
            foreach (var c in this.conditions)
                list.Add(new { id = c.Control.ID, value = c.Value, show = c.Show });

            writer.Write("<script type=\"text/javascript\">(function(){var el=document.getElementById(");
            writer.Write(JsonConvert.SerializeObject(id, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }));
            writer.Write("),cs=");
            writer.Write(JsonConvert.SerializeObject(list, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }));
            writer.Write(";function val(i){return i.type==='checkbox'?(i.checked?'checked':''):i.value;}"
                + "function upd(){var show=true;for(var k=0;k<cs.length;k++){var i=document.getElementById(cs[k].id);if(!i)continue;if((val(i)===cs[k].value)!==cs[k].show)show=false;}el.style.display=show?'':'none';}"
                + "function bind(){for(var k=0;k<cs.length;k++){var i=document.getElementById(cs[k].id);if(i){i.addEventListener('change',upd);i.addEventListener('click',upd);}}upd();}"
                + "if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',bind);else bind();})();</script>");
        }

        public sealed class Condition
        {
            internal Condition(Element control, string value, bool show)
            {
                this.Control = control;
                this.Value = value;
                this.Show = show;
            }

            public Element Control { get; }
            public string Value { get; }
            public bool Show { get; }
        }
    }
}
