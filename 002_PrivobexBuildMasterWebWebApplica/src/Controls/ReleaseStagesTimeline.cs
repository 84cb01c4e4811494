/*
 * Builds a release's pipeline timeline: an optional "Create Build" item, then one item per
 * pipeline stage. Each stage lists the release's active builds whose latest stage has that stage's
 * name, newest first, as coloured blocks. The stage status comes from the newest of those builds.
 * A release with no pipeline gets only the CSS class.
 */
using System.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ReleaseStagesTimeline : Timeline4
    {
        public ReleaseStagesTimeline(DataModels.ReleaseModel model)
        {
            this.CustomClass = "release-stage-timeline";

            if (model.Pipeline == null)
                return;

            // "Create Build" is offered only for an Active release and a user with
            // Releases_Deploy_Create on its application.
            if (model.Release.ReleaseStatus_Name == "Active"
                && UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Releases_Deploy_Create, applicationId: model.Release.Application_Id))
            {
                this.Add(
                    new Timeline4Item(
                        new ModalHyperLink(CreateBuildPage.BuildUrl(model.Release.Application_Id, model.Release.Release_Number), "Create Build")
                    )
                    {
                        CustomClass = "create-build"
                    }
                );
            }

            foreach (var stage in model.Pipeline.Stages)
            {
                // Matching is by stage name; an active build whose latest stage name matches no
                // stage appears in no item.
                var builds = model.ActiveBuilds.Where(b => b.Latest_PipelineStage_Name == stage.Name).OrderByDescending(b => b.CreatedOn_Date).ToList();
                var item = new Timeline4Item(new LiteralHtml(stage.Name, true));

                foreach (var build in builds)
                    item.Add(new BuildInfoBlock(build));

                // A stage with no builds gets no status assigned; otherwise the newest build's
                // promotion status stands for the whole stage.
                var conflatedBuild = builds.FirstOrDefault();
                if (conflatedBuild != null)
                {
                    // Maps the four known promotion states; any other string gives NotApplicable.
                    item.Status = AH.Switch<string, BuildMaster.Web.Controls.StatusType>(conflatedBuild.Latest_Promotion_Status)
                        .Case("AwaitingExecution", BuildMaster.Web.Controls.StatusType.Pending)
                        .Case("Completed", BuildMaster.Web.Controls.StatusType.Success)
                        .Case("Executing", BuildMaster.Web.Controls.StatusType.Loading)
                        .Case("Failed", BuildMaster.Web.Controls.StatusType.Failed)
                        .Default(BuildMaster.Web.Controls.StatusType.NotApplicable)
                        .End();
                }

                this.Add(item);
            }
        }

        #region BuildInfoBlock

        private sealed class BuildInfoBlock : Li
        {
            public BuildInfoBlock(Builds_Extended build)
            {
                var a = new A("Bld " + build.Build_Number) { Href = BuildOverviewPage.BuildUrl(build) };
                // The tooltip shows the latest promotion date in a format the client converts to
                // local time.
                a.Attributes.Add("title", WUtil.FormatUtcDateTime(build.Latest_Promotion_Date, DateTimeFormat.ClientConvertibleLongDateTime));

                this.Controls.Add(
                    new InfoBlock(a)
                    {
                        BlockType = GetConflatedBlockType(build)
                    }
                );
            }

            /// <summary>
            /// Run state is checked before status, so an executing run shows Executing even if its
            /// status is "E". A pending run, or no run state at all, shows Pending. Only other run
            /// states fall through to the status codes E, W and S; anything else gives
            /// NotApplicable.
            /// </summary>
            private static InfoBlockType GetConflatedBlockType(Builds_Extended b)
            {
                if (b.Latest_Execution_RunState_Code == "X")
                    return InfoBlockType.Executing;
                else if (b.Latest_Execution_RunState_Code == "P")
                    return InfoBlockType.Pending;
                else if (b.Latest_Execution_RunState_Code == null)
                    return InfoBlockType.Pending;
                else if (b.Latest_Execution_Status_Code == "E")
                    return InfoBlockType.Error;
                else if (b.Latest_Execution_Status_Code == "W")
                    return InfoBlockType.Warning;
                else if (b.Latest_Execution_Status_Code == "S")
                    return InfoBlockType.Success;
                else
                    return InfoBlockType.NotApplicable;
            }
        }

        #endregion
    }
}
