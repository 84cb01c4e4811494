// Replacement for the outside Privobex.Web library: the children of a control known only as an
// ISimpleControl (table.Rows[i].Controls[j]); null for a control that has none.
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    public static class SimpleControlMembers
    {
        /// <summary>The control's own script, beside its class: GetResourcePath() + ".js".</summary>
        public static Privobex.Web.ClientResources.ClientResource GetSideBySideJavaScriptResource(this ISimpleControl control) => new Privobex.Web.ClientResources.JavascriptResource(control.GetType().GetResourcePath() + ".js");
        /// <summary>The control's own stylesheet: GetResourcePath() + ".css".</summary>
        public static Privobex.Web.ClientResources.ClientResource GetSideBySideStyleSheetResource(this ISimpleControl control) => new Privobex.Web.ClientResources.StylesheetResource(control.GetType().GetResourcePath() + ".css");
        /// <summary>The control's own dark mode stylesheet: GetResourcePath() + ".darkmode.css".</summary>
        public static Privobex.Web.ClientResources.ClientResource GetSideBySideDarkModeStyleSheetResource(this ISimpleControl control) => new Privobex.Web.ClientResources.StylesheetResource(control.GetType().GetResourcePath() + ".darkmode.css");


        extension(ISimpleControl control)
        {
            public ControlCollection Controls => (control as Element)?.Controls;
        }
    }
}
