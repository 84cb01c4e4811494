/*
 * Shows a pipeline as a colored block that links to its overview page and requires view or manage
 * permission. When the pipeline did not load, it shows an error block instead. The two shorter
 * constructors look the pipeline up in PipelineCache and pass the result to the main constructor.
 * For a valid pipeline, a link and a hidden span that looks the same are both added, and Enabled
 * switches which one is visible.
 */
using System;
using System.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    [CodeDefinedControl]
    internal sealed class PipelineHyperlink : SimplePageControl
    {
        private Element pipelineLink;
        private Element pipelineName;

        public PipelineHyperlink(ApplicationId applicationId, string appRelativeId) : this(PipelineCache.GetPipeline(applicationId, appRelativeId), applicationId)
        {
        }

        public PipelineHyperlink(RaftItemId pipelineId, ApplicationId? context = null) : this(PipelineCache.GetPipeline(pipelineId), context)
        {
        }

        public PipelineHyperlink(PipelineLoadResults info, ApplicationId? context = null)
        {
            if (info.Valid)
            {
                var appRelativeId = info.PipelineId.ToAppRelativeId();

                // With TaskMode Any, either PipelinesView or PipelinesManage is enough. The
                // ApplicationId given is the pipeline's own application, not the context passed
                // in.
                this.pipelineLink = new SecuredLink
                {
                    Class = "pipeline-block",
                    Style = string.IsNullOrEmpty(info.Pipeline.Color) ? null : $"background-color: {info.Pipeline.Color}; color: {WUtil.GetContrastingTextColor(info.Pipeline.Color)}",
                    Href = PipelineOverviewPage.BuildUrl(info.PipelineId, context),
                    Text = appRelativeId,
                    Tasks = new BuildMasterSecuredTask[] { BuildMasterSecuredTask.PipelinesView, BuildMasterSecuredTask.PipelinesManage },
                    TaskMode = SecuredLink.TaskValidationMode.Any,
                    ApplicationId = (int?)info.PipelineId.ApplicationId,
                    Visible = true
                };
                // Same class, style and text as the link, so disabling changes only whether the
                // block is clickable.
                this.pipelineName = new Span(appRelativeId)
                {
                    Class = "pipeline-block",
                    Style = string.IsNullOrEmpty(info.Pipeline.Color) ? null : $"background-color: {info.Pipeline.Color}; color: {WUtil.GetContrastingTextColor(info.Pipeline.Color)}",
                    Visible = false
                };
                this.Controls.Add(this.pipelineLink, this.pipelineName);
            }
            else
            {
                // The error block is labelled with the id relative to the context, which is null
                // when PipelineId is null, and uses the load error as its tooltip.
                this.Controls.Add(new InfoBlock(info.PipelineId?.ToAppRelativeId(context)) { BlockType = InfoBlockType.Error, Attributes = { { "title", info.Error } } });
            }
        }

        public bool Enabled
        {
            // In the error case there is no link: the getter reports true and the setter is
            // ignored.
            get => this.pipelineLink?.Visible ?? true;
            set
            {
                if (this.pipelineLink == null)
                    return;

                this.pipelineLink.Visible = value;
                this.pipelineName.Visible = !value;
            }
        }
    }
}
