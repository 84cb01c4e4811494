using System.Web;

namespace Privobex.BuildMaster.Web.WebApplication.PageFree
{
    /// <summary>
    /// A handler served under /applications/{id}; BuildMasterPageFreeHandler sets the application.
    /// </summary>
    internal interface IApplicationHandler : IHttpHandler
    {
        ApplicationId ApplicationId { get; set; }
    }
}
