/*
 * Shared base for BuildMaster pages built on DpPageBase. The one-parameter form uses the same view
 * model for data in and data out. It derives each page's resource path from its namespace and
 * fixes the top navigation bar. It also picks stylesheets and scripts according to modal and dark
 * mode, then writes extra head tags. For modal pages, Initialize includes the initmodal script
 * resource, and RenderAdditionalHeadContent writes the call to it with the size settings from
 * ModalPageAttribute.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.DP;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.BuildMaster.WebApplication.Controls;
using Privobex.PrivobexLib.UI;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.WebApplication.Pages
{
    internal abstract class BuildMasterDpPageBase<TViewModel> : BuildMasterDpPageBase<TViewModel, TViewModel>
        where TViewModel : class, new()
    {
        
    }
    internal abstract class BuildMasterDpPageBase<TDataIn, TDataOut> : DpPageBase<TDataIn, TDataOut>
        where TDataIn : class, new()
        where TDataOut : class, new()
    {
        protected override string GetBaseResourcePath()
        {
            // Example: Privobex.BuildMaster.WebApplication.Pages.Plans.Foo becomes
            // ".Pages.Plans.Foo", then "/Pages/Plans/Foo.cs", and finally "/pages/plans/foo.cs".
            var typeName = this.GetType().FullName;
            // The nameof parts make this "Privobex.BuildMaster.WebApplication".
            const string baseNamespace = nameof(Privobex) + ".BuildMaster." + nameof(WebApplication);
            // Pages outside the Pages namespace cannot be mapped to a path, so they fail fast.
            if (!typeName.StartsWith(baseNamespace + ".Pages"))
                throw new InvalidOperationException("Page must be in namespace Privobex.BuildMaster.WebApplication.Pages");

            string path = typeName.Substring(baseNamespace.Length).Replace(".", "/") + ".cs";

            return path.ToLower();
        }
        /// <summary>
        /// Sealed, so every derived page gets the same top bar.
        /// </summary>
        public sealed override ISimpleControl GetNavigationBar()
        {
            return new TopNavigationBar(this.Context);
        }
        protected override void Initialize()
        {
            // The base setup runs before any resources are added.
            base.Initialize();

            this.IncludeClientResources(PrivobexLibWebCR.PrivobexLibWebSimplePage);
            // Modal pages get the modal style and the initmodal script that the head content later
            // calls; other pages get the non-modal style.
            if (this.IsModal())
            {
                this.IncludeClientResources(PrivobexLibWebCR.ModalStyle);
                this.IncludeClientResource(PrivobexLibWebCR.inedojq_initmodal);
            }
            else
            {
                this.IncludeClientResources(PrivobexLibWebCR.NonmodalStyle);
            }

            this.IncludeClientResource(WebResources.buildmaster_css);
            this.IncludeClientResources(WebResources.BuildMasterDpPage);
            // When the user has dark mode on, three dark stylesheets are added after the regular
            // ones.
            if (UserConfig.DarkMode)
            {
                this.IncludeClientResource(PrivobexLibWebCR.DarkModeStyle);
                this.IncludeClientResource(WebResources.buildmaster_darkmode_css);
                this.IncludeClientResource(PrivobexLibWebCR.Modal_DarkModeStyle);
            }
        }

        protected override void RenderAdditionalHeadContent(Privobex.Web.SlimHtmlTextWriter writer)
        {
            writer.WriteLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
            writer.WriteLine("<link rel=\"icon\" type=\"image/x-icon\" href=\"/Resources/Images/favicon.ico\" />");



            // Only modal pages emit the inline script.
            if (this.IsModal())
            {
                // The attribute may be absent, in which case every size below is null.
                var atr = this.GetType().GetCustomAttribute<Privobex.Web.PageFree.ModalPageAttribute>();
                writer.Write("<script type=\"text/javascript\">");
                writer.Write("inedojq_initmodal(");
                // Sizes of 0 and an empty help URL are sent as null; for example, MinimumWidth 0
                // becomes minWidth: null.
                Privobex.PrivobexLib.Util.JavaScript.WriteJson(writer, new { helpUrl = this.GetHelpUrl().NullIf(string.Empty), minWidth = AH.NullIf(atr?.MinimumWidth, 0), minHeight = AH.NullIf(atr?.MinimumHeight, 0), width = AH.NullIf(atr?.Width, 0), height = AH.NullIf(atr?.Height, 0) });
                writer.Write(");");
                writer.Write("</script>");
            }
        }
    }
}
