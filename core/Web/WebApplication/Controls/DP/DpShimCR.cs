using Privobex.Web.ClientResources;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.DP
{
    /// <summary>The data-page scripts other pages include.</summary>
    public static class DpShimCR
    {
        /// <summary>The OtterScript text editor the plan editor uses.</summary>
        public static ClientResource dp_otterscripteditor { get; } = new JavascriptResource("/Resources/DP/dp_otterscripteditor.js", PrivobexLibCR.jquery);
    }
}
