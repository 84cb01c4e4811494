/*
 * Builds a row of underlined tabs: "Release Overview" followed by one tab per active build of the
 * release, each labelled "#" plus the build number. The overview tab is selected when no build ID
 * is given; otherwise the build whose ID matches is selected. Built from a build, the control adds
 * nothing when the build has no release. A build whose status is not "Active" gets its own
 * selected tab appended last.
 */
using System;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    /// <summary>
    /// A set of underlined tabs for a release overview
    /// and each of the release's active builds.
    /// </summary>
    internal sealed class ReleaseAndBuildTabs : SimplePageControl
    {
        private UnderlinedTabs tabs;

        /// <summary>
        /// Renders only if the specified build has an association with a release.
        /// </summary>
        public ReleaseAndBuildTabs(BuildModel model)
        {
            // Returning here leaves tabs null and adds no child controls, so the control renders
            // empty.
            if (!model.Build.Release_Id.HasValue)
                return;

            this.CreateTabs(model.ReleaseModel, model.Build.Build_Id);

            if (model.Build.BuildStatus_Name != "Active")
                tabs.Add("#" + model.Build.Build_Number, BuildOverviewPage.BuildUrl(model.Build), true);
        }
        public ReleaseAndBuildTabs(ReleaseModel model, int? selectedBuildId = null)
        {
            this.CreateTabs(model, selectedBuildId);
        }

        private void CreateTabs(ReleaseModel model, int? selectedBuildId)
        {
            tabs = new UnderlinedTabs();
            Controls.Add(tabs);

            var release = model.Release;

            tabs.Add(
                "Release Overview",
                ReleaseOverviewPage.BuildUrl((ApplicationId)release.Application_Id, release.Release_Id),
                !selectedBuildId.HasValue
            );

            foreach (var build in model.ActiveBuilds)
            {
                tabs.Add(
                    "#" + build.Build_Number,
                    BuildOverviewPage.BuildUrl(build),
                    build.Build_Id == selectedBuildId
                );
            }
        }
    }
}
