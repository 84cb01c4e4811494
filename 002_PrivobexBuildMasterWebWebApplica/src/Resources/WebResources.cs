/*
 * Declares the JavaScript and stylesheet resources that the application's web pages register, each
 * listing the resources it depends on, such as jquery, knockout and select2 from the statically
 * imported shared classes. Properties written as plain expressions build a new resource object on
 * every read. The Lazy-backed ones build theirs on first read and return that same object
 * afterwards. BuildMasterDpPage groups the page scripts, a header stylesheet and the navigation
 * script as one set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Privobex.BuildMaster.Web.WebApplication.Controls.DP;
using Privobex.Web.ClientResources;
using static Privobex.Web.ClientResources.PrivobexLibCR;
using static Privobex.Web.ClientResources.PrivobexLibWebCR;

namespace Privobex.BuildMaster.Web.WebApplication.Resources;

#nullable disable

internal static class WebResources
{
    public static class Uninclused
    {
        public static ClientResource jquery_cookie => new JavascriptResource(typeof(WebResources).Assembly, "/Resources/jQuery/jquery_cookie.js");
    }

    /// <summary>
    /// Given only site paths, not an assembly, and brings its own stylesheet plus
    /// DpShimCR.dp_otterscripteditor as dependencies.
    /// </summary>
    public static ClientResource PlanEditor => new JavascriptResource(
        "/resources/PlanEditor/PlanEditor.js",
        new StylesheetResource("/resources/PlanEditor/PlanEditor.css"),
        DpShimCR.dp_otterscripteditor);

    /// <summary>
    /// With PublicationOnly, threads racing on the first read may each run the factory, but only
    /// one list is stored and returned to every caller. inedobm_appnav2 is read inside the factory,
    /// so select2 comes along as its dependency.
    /// </summary>
    private static Lazy<IEnumerable<ClientResource>> BuildMasterDpPageLazy = new(() =>
    [
        new JavascriptResource(typeof(WebResources).Assembly, "/resources/Scripts/pageendpoints.js"),
        new JavascriptResource(typeof(WebResources).Assembly, "/resources/Scripts/urls.js"),
        new StylesheetResource(typeof(WebResources).Assembly, "/Controls/CoreLayout/HeaderApplicationTab.cs.css"),
        inedobm_appnav2
    ], LazyThreadSafetyMode.PublicationOnly);

    public static IEnumerable<ClientResource> BuildMasterDpPage => BuildMasterDpPageLazy.Value;

    /// <summary>
    /// Caches one stylesheet object that every reader shares.
    /// </summary>
    private static Lazy<ClientResource> buildmaster_cssLazy = new(() => new StylesheetResource(typeof(WebResources).Assembly, "/resources/stylesheets/buildmaster.css"), LazyThreadSafetyMode.PublicationOnly);
    public static ClientResource buildmaster_css => buildmaster_cssLazy.Value;
    public static ClientResource inedobm_appnav2 => new JavascriptResource(typeof(WebResources).Assembly, "/Resources/jQuery/inedobm/inedobm_appnav2.js", select2);
    private static Lazy<ClientResource> darkmode_cssLazy = new(() => new StylesheetResource(typeof(WebResources).Assembly, "/resources/stylesheets/darkmode.css"), LazyThreadSafetyMode.PublicationOnly);
    public static ClientResource darkmode_css => darkmode_cssLazy.Value;
    private static Lazy<ClientResource> buildmaster_darkmode_cssLazy = new(() => new StylesheetResource(typeof(WebResources).Assembly, "/resources/stylesheets/darkmode.buildmaster.css"), LazyThreadSafetyMode.PublicationOnly);
    public static ClientResource buildmaster_darkmode_css => buildmaster_darkmode_cssLazy.Value;
    public static ClientResource diff_match_patch_js => new JavascriptResource(typeof(WebResources).Assembly, "/Resources/jQuery/diff_match_patch.js");

    public static ClientResource dp_util_js => new JavascriptResource(typeof(WebResources).Assembly, "/Resources/jQuery/dp.js", knockout);

    public static ClientResource stupidtable => new JavascriptResource(typeof(WebResources).Assembly, "/Resources/jQuery/stupidtable.js", jquery);
    /// <summary>
    /// Depends on jqui and on the theme stylesheet from the same jstree folder, both addressed by
    /// plain paths.
    /// </summary>
    public static ClientResource jstree => new JavascriptResource(
        "/Resources/jstree-3.3.1/jstree.min.js",
        jqui,
        new StylesheetResource("/Resources/jstree-3.3.1/themes/default/style.min.css")
    );
}
