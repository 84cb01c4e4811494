/*
 * Declares client-side script and stylesheet resources for shared controls. Each property builds a
 * new JavascriptResource from a site-relative path and the resources it depends on. Dependencies
 * nest: requesting ArtifactFileBrowserButton pulls in jstree, which in turn pulls in the jQuery UI
 * bundle and the jstree default theme stylesheet.
 */
using Privobex.Web.ClientResources;

namespace Privobex.BuildMaster.Web.Controls
{
    [Undisclosed]
    public static class ControlResources
    {
        /// <summary>
        /// The stylesheet is passed as a dependency, so it is loaded along with the script instead
        /// of being requested on its own.
        /// </summary>
        public static ClientResource inedobm_filetree
        {
            get
            {
                return new JavascriptResource(
                    "/Resources/jQuery/inedobm/inedobm_filetree.js",
                    PrivobexLibCR.jquery,
                    PrivobexLibWebCR.jqui_core,
                    new StylesheetResource("/Resources/jQuery/inedobm/inedobm_filetree.css")
                );
            }
        }

        public static ClientResource inedobm_sortableex
        {
            get
            {
                return new JavascriptResource(
                    "/Resources/jQuery/inedobm/inedobm_sortableex.js",
                    PrivobexLibCR.jquery,
                    PrivobexLibWebCR.jqui_core
                );
            }
        }

        public static ClientResource jstree
        {
            get
            {
                return new JavascriptResource(
                    "/Resources/jstree-3.3.1/jstree.min.js",
                    PrivobexLibWebCR.jqui,
                    new StylesheetResource("/Resources/jstree-3.3.1/themes/default/style.min.css")
                );
            }
        }

        public static ClientResource ArtifactFileBrowserButton
        {
            get
            {
                return new JavascriptResource(
                    "/Resources/jQuery/ArtifactFileBrowserButton.js",
                    jstree
                );
            }
        }

        /// <summary>
        /// The binding script lists both the knockout and select2 library resources as
        /// dependencies, so both load before it.
        /// </summary>
        public static ClientResource ko_select2
        {
            get
            {
                return new JavascriptResource(
                    "/Resources/AH/ko/select2.js",
                    PrivobexLibWebCR.knockout,
                    PrivobexLibWebCR.select2
                );
            }
        }
    }
}
