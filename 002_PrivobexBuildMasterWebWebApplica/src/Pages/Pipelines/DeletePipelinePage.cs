/*
 * Asks for confirmation and then deletes a pipeline: it removes the raft item and its working
 * file, clears the pipeline cache, and returns to the pipelines list. PipelineId and
 * RaftPipelineInfo come from the PipelineEditorPage base. Before the button is shown, the page
 * counts active releases that use this pipeline and warns about them, with a link to that list.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Releases;
using Privobex.Documentation;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [CanonicalUrl("/pipelines/delete")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePipelines)]
    internal sealed class DeletePipelinePage : PipelineEditorPage
    {
        /// <summary>
        /// The pipeline id is the only URL argument; the base page resolves it into
        /// RaftPipelineInfo.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId)
        {
            return HttpArgumentProvider.BuildUrl<DeletePipelinePage>(
                Arg(nameof(PipelineId), pipelineId)
            );
        }

        protected override void CreateChildControls()
        {
            var info = this.RaftPipelineInfo;
            // A pipeline that no longer exists closes the modal right away, so no delete button is
            // rendered.
            if (!info.Exists)
            {
                this.CloseModalWindow();
                return;
            }

            this.Title = "Delete " + info.ToAppRelativeId() + " Pipeline";

            var btnDelete = new PostBackButtonLink("Delete Pipeline", action: () =>
            {
                // Removes the stored item first, then the working file keyed by the id's string
                // form. Clearing the whole cache afterwards means later existence checks, such as
                // the create page's name check, won't find the deleted pipeline.
                RaftItems.DeleteItem(PipelineId);
                PipelineEditorPage.DeleteWorkingFile(this.PipelineId.ToString());

                PipelineCache.InvalidateAll();

                // Application pipelines return to that application's list; global ones return to
                // the list URL built without an application.
                if (this.PipelineId.ApplicationId.IsNotGlobal)
                    this.CloseModalWindow(ListPipelinesPage.BuildUrl(this.PipelineId.ApplicationId, global: false));
                else
                    this.CloseModalWindow(ListPipelinesPage.BuildUrl(global: false));
            })
            {
                Class = "button solid red"
            };

            // The count and the link below use the same application, "Active" status and
            // app-relative pipeline id, so the number shown matches the linked list.
            var activeReleaseCount = DB.Releases_GetReleases(this.PipelineId.ApplicationId, "Active", this.PipelineId.ToAppRelativeId(this.PipelineId.ApplicationId)).Count;

            // Only one of the first two paragraphs is visible: the "not used" text when the count
            // is 0, the linked count when it is above 0.
            this.MainContent.Add(
                InfoBox.Warning(
                    new P("This pipeline is not being used by any active releases.") { Visible = activeReleaseCount == 0 },
                    new P("This pipeline is used by ", new A(ListReleasesPage.BuildUrl(this.PipelineId.ApplicationId, "Active", this.PipelineId.ToAppRelativeId(this.PipelineId.ApplicationId)), $"{activeReleaseCount} active releases") { Target = "_blank" }, ".") { Visible = activeReleaseCount > 0 },
                    new P("Deleting a pipeline may cause deployment failures for active releases, or rollback problems for deployed releases, are you sure you want to delete the " + this.PipelineId.ItemName + " pipeline?")
                ),
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink { InnerText = "Cancel" })
            );
        }
    }
}
