/*
 * A base class for pipeline editor pages that keeps an unsaved draft of a pipeline apart from its
 * stored version. The stored version and the draft are each loaded lazily, at most once per page
 * instance. The draft comes from a temporary file keyed by the pipeline id, and the stored
 * pipeline is used when no such file exists. Subclasses change WorkingPipeline in place and then
 * call SaveWorkingPipelineAndClose, which serializes it back to that file. The same path helper
 * lets the list page flag drafts and lets the Ajax delete discard them.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using static Privobex.PrivobexLib;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [AllowGlobalAccess]
    internal abstract class PipelineEditorPage : BuildMasterSimplePage, ISecuredByApplicationShim, IApplicationHandler
    {
        private Lazy<PipelineLoadResults> pipelineInfo;
        private Lazy<Pipeline> workingPipeline;
        private Lazy<bool> canManage;

        /// <summary>
        /// The lambdas read PipelineId only when first evaluated, so no lazy value may be read
        /// before the PipelineId argument has been set.
        /// </summary>
        public PipelineEditorPage()
        {
            this.pipelineInfo = new Lazy<PipelineLoadResults>(() => Pipeline.LoadFromRaft(this.PipelineId));
            this.workingPipeline = new Lazy<Pipeline>(this.TryGetWorkingPipeline);
            this.canManage = new Lazy<bool>(() => this.User.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.EditPipelines, applicationId: this.PipelineId.ApplicationId));
        }

        public bool CanManage => this.canManage.Value;

        [RaftItemIdQueryStringArgument(ItemType = Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline)]
        public RaftItemId PipelineId { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.PipelineId.ApplicationId;

        public ApplicationId ApplicationId { get; set; }

        protected Pipeline WorkingPipeline => this.workingPipeline.Value;
        protected PipelineLoadResults RaftPipelineInfo => this.pipelineInfo.Value;

        /// <summary>
        /// This compares the serialized JSON. If both sides are null, they count as equal; any
        /// difference in the serialized fields counts as a change.
        /// </summary>
        protected bool WorkingPipelineChanged => !string.Equals(this.WorkingPipeline?.ToJson(), this.RaftPipelineInfo.Pipeline?.ToJson());

        protected static ISimpleControl CreatePageBanner(ApplicationId applicationId, string pageTitle)
        {
            return new BuildMasterBanner(applicationId, pageTitle)
            {
                { "Pipelines", ListPipelinesPage.BuildUrl(applicationId, false) }
            };
        }

        /// <summary>
        /// A draft file takes priority. Without one, this returns the same Pipeline object held by
        /// RaftPipelineInfo.
        /// </summary>
        protected Pipeline GetWorkingPipeline()
        {
            var file = DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == GetWorkingFilePath(this.PipelineId));
            if (file == null)
                return this.RaftPipelineInfo.Pipeline;

            return Pipeline.CreateFromJson(UTF8Encoding.GetString(file.Content_Bytes));
        }
        /// <summary>
        /// This static form serves callers that have no page instance. It loads from the repository
        /// on each call instead of using the lazy values.
        /// </summary>
        protected static Pipeline GetWorkingPipeline(RaftItemId pipelineId)
        {
            var file = DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == GetWorkingFilePath(pipelineId));
            if (file != null)
                return Pipeline.CreateFromJson(UTF8Encoding.GetString(file.Content_Bytes));

            return Pipeline.LoadFromRaft(pipelineId).Pipeline;
        }

        /// <summary>
        /// Any failure, such as malformed JSON in the draft, becomes null.
        /// SaveWorkingPipelineAndClose rejects null, and the stage-based pages close on it.
        /// </summary>
        protected Pipeline TryGetWorkingPipeline()
        {
            try
            {
                return this.GetWorkingPipeline();
            }
            catch
            {
                return null;
            }
        }

        protected void SaveWorkingPipelineAndClose()
        {
            if (this.WorkingPipeline == null)
                throw new InvalidOperationException("Pipeline not loaded");

            SaveWorkingPipeline(this.PipelineId, this.WorkingPipeline);
            // TriggerRefresh is false, so the modal closes without reloading the page behind it.
            this.CloseModalOptions = new CloseModalOptions { TriggerRefresh = false };
        }
        public static void SaveWorkingPipeline(RaftItemId pipelineId, Pipeline pipeline) => DB.TemporaryFiles_WriteFile(GetWorkingFilePath(pipelineId), UTF8Encoding.GetBytes(pipeline.ToJson()));

        /// <summary>
        /// Splitting on invalid file-name characters and joining with "_" turns each such character
        /// into an underscore. For example, raft 1, application 7 and item "Deploy/Web" give
        /// PipelineEditor\1.7.Deploy_Web.json on Windows.
        /// </summary>
        public static string GetWorkingFilePath(RaftItemId pipelineId)
        {
            var safeName = string.Join("_", pipelineId.ItemName.Split(Path.GetInvalidFileNameChars()));
            // we can use a simple format here and not worry about invalid names
            return Path.Combine("PipelineEditor", $"{pipelineId.RaftId.Id}.{pipelineId.ApplicationId.Id}.{safeName}.json");
        }

        /// <summary>
        /// This can be called through Ajax with the string form of a pipeline id. It parses the id
        /// back and deletes the draft, so the next load falls back to the stored pipeline.
        /// </summary>
        [AjaxMethod]
        protected static void DeleteWorkingFile(string id)
        {
            var pipelineId = RaftItemId.Parse(id);
            DB.TemporaryFiles_DeleteFile(GetWorkingFilePath(pipelineId));
        }
    }
}
