/*
 * Base for pages about one release: the ReleaseId query-string argument selects the release, whose
 * model loads on first use and supplies the application id reported through
 * ISecuredByApplicationShim.
 */
using System;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    internal abstract class ReleasePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        private readonly Lazy<ReleaseModel> releaseModel;

        protected ReleasePage()
        {
            // The model is built lazily because ReleaseId can only be set after the constructor
            // has run.
            this.releaseModel = new Lazy<ReleaseModel>(
                () => new ReleaseModel(this.ReleaseId, null)
            );
        }

        [QueryStringArgument]
        public int ReleaseId { get; set; }

        protected ReleaseModel ReleaseModel => this.releaseModel.Value;

        int? ISecuredByApplicationShim.ApplicationId => this.releaseModel.Value.Release.Application_Id;
    }
}
