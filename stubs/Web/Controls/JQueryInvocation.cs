// Replacement for the outside Privobex.Web library: a script that, once the document is ready,
// calls a jQuery plugin method on an element: $('#id').method(args...).
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace Privobex.Web.Controls
{
    public class JQueryInvocation : ISimpleControl
    {
        public JQueryInvocation(Element target, string methodName, params object[] arguments)
        {
            this.Target = target;
            this.MethodName = methodName;
            this.Arguments = arguments ?? new object[0];
            target.IsIdRequired = true;
        }

        public Element Target { get; }
        public string MethodName { get; }
        public object[] Arguments { get; }

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            var args = string.Join(",", this.Arguments.Select(a => JsonConvert.SerializeObject(a)));
            writer.Write("<script type=\"text/javascript\">$(function () { var $e = $('#' + " + HttpUtility.JavaScriptStringEncode(this.Target.ID, true)
                + "); if ($e." + this.MethodName + ") $e." + this.MethodName + "(" + args + "); });</script>");
        }
    }
}
