/*
 * Drop-down of the pipelines an application can use. When enabled it renders as a select list plus
 * an inline client script; when disabled it renders as a static colored block. Items are built
 * once in the constructor from PipelineCache. Global pipelines go under their own option group,
 * and every option carries the pipeline color in a data-color attribute that the disabled view
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Pipelines;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    [CodeDefinedControl]
    internal sealed class PipelinePicker : SelectList
    {
        private readonly ApplicationId applicationId;

        public bool Enabled { get; set; } = true;

        public PipelinePicker(ApplicationId applicationId, RaftItemId selectedPipeline = null) : base(GetItems(applicationId, selectedPipeline))
        {
            // WriteHtml passes this.ID into the inline client script, so the control needs an id.
            this.IsIdRequired = true;
            this.applicationId = applicationId;
        }

        private static IEnumerable<SelectListItem> GetItems(ApplicationId applicationId, RaftItemId selectedPipeline)
        {
            const string GlobalGroup = "Global Pipelines";

            var pipelines = PipelineCache.GetPipelinesAccessibleToApplication(applicationId);

            // Option value and text are both the id relative to applicationId, so SelectedValue
            // uses that form too. Non-global pipelines get a null group.
            return from p in pipelines
                   let selected = p.PipelineId == selectedPipeline
                   let optionGroup = p.PipelineId.ApplicationId.IsGlobal ? GlobalGroup : null
                   let pid = p.PipelineId.ToAppRelativeId(applicationId)
                   select new SelectListItem(pid, pid, selected, optionGroup) { Attributes = { ["data-color"] = p.Pipeline?.Color } };
        }

        /// <summary>
        /// The side-by-side JavaScript resource and select2 are registered for the page.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return this.GetSideBySideJavaScriptResource();
            yield return PrivobexLibCR.select2;
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.Enabled)
            {
                base.WriteHtml(writer);

                writer.Write("<script type=\"text/javascript\">");
                // On document ready, calls inedobmx_WorkflowPicker with this control's id.
                writer.Write("$(function(){" + $"inedobmx_WorkflowPicker('{this.ID}');" + "});");
                writer.Write("</script>");
            }
            else
            {
                // The disabled view picks the option whose value matches SelectedValue, else the
                // first item marked selected, else the first item. With no items it writes
                // nothing.
                var selectedItem = this.Items.FirstOrDefault(i => i.Value == this.SelectedValue)
                    ?? this.Items.FirstOrDefault(i => i.Selected)
                    ?? this.Items.FirstOrDefault();

                if (selectedItem != null)
                {
                    writer.Write("<span class=\"pipeline-block color\"");
                    // The color is attribute-encoded before it goes into the style, and the name
                    // is written as encoded text.
                    if (!string.IsNullOrWhiteSpace(selectedItem?.Attributes?["data-color"]))
                        writer.Write(" style=\"background-color: " + HttpUtility.HtmlAttributeEncode(selectedItem.Attributes["data-color"]) + ";\"");
                    writer.Write('>');

                    writer.Write("<span class=\"name\">");
                    writer.WriteEncodedText(selectedItem.Text);
                    writer.Write("</span>");

                    writer.Write("</span>");
                }
            }
        }
    }
}
