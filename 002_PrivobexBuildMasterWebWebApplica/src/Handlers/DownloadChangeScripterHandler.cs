using System.Web;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Handlers
{
    /// <summary>
    /// Declares the query arguments for this download address: an application id, a release and an
    /// optional deployable.
    /// </summary>
    [CanonicalUrl("/databases/build-inedosql")]
    internal sealed class DownloadChangeScripterHandler : SimpleHandler
    {
        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }

        [QueryStringArgument]
        public int? ReleaseId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? DeployableId { get; set; }

        protected override void ProcessRequest(HttpContext context)
        {
        }
    }
}
