using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    /// <summary>
    /// A page of one application, served under /applications/{id}; BuildMasterPageFreeHandler sets
    /// <see cref="ApplicationId"/> from the URL.
    /// </summary>
    internal abstract class ApplicationSimplePageBase : BuildMasterSimplePage, IApplicationHandler
    {
        public ApplicationId ApplicationId { get; set; }

        /// <summary>The current application's row.</summary>
        public Applications_Extended ApplicationInfo => ApplicationCache.GetApplication(this.ApplicationId);

        /// <summary>The page's URL under the application's prefix, with the query arguments given.</summary>
        protected static string BuildBaseUrl<TPage>(ApplicationId applicationId, params KeyValuePair<string, object>[] args) where TPage : ApplicationSimplePageBase, new()
        {
            return BuildUrlBase<TPage>(applicationId, args);
        }
    }
}
