/*
 * Commits a pipeline's working copy to its raft, or shows why it cannot yet be committed. With no
 * working copy the request goes to the JSON page, and with no changes it goes to the overview. A
 * new pipeline with no validation errors or warnings is saved at once. Otherwise the page shows a
 * commit panel or an error panel, a warnings list and a diff of the stored JSON against the
 * working JSON. The local Save function writes the item, removes the working file, clears the
 * pipeline cache and redirects to the overview.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Util.Files;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [CanonicalUrl("/pipelines/save"), SecuredTaskRequired(BuildMasterSecuredTask.Pipeline_Write)]
    internal sealed class SavePipelinePage : PipelineEditorPage
    {
        /// <summary>
        /// The URL carries the application context plus the pipeline id.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, ApplicationId context) => BuildMasterSimplePage.BuildUrlBase<SavePipelinePage>(context, Arg(nameof(PipelineId), pipelineId));

        protected override void CreateChildControls()
        {
            // The local Save function captures this reference, so the immediate save and the
            // postback button both write the same working copy.
            var pipeline = this.WorkingPipeline;
            if (pipeline == null)
            {
                this.Context.Response.Redirect(PipelineJsonPage.BuildUrl(this.PipelineId, this.ApplicationId));
                return;
            }

            if (!this.WorkingPipelineChanged)
            {
                this.Context.Response.Redirect(PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId));
                return;
            }

            // The validation result drives the rest of the page. Errors hide the commit panel and
            // show the error list. Warnings switch the button text to "Commit Changes Anyways" and
            // show the warnings list.
            var validation = this.WorkingPipeline.ValidatePipeline(this.PipelineId);

            // An existing pipeline always reaches the review page, even when validation is clean,
            // so its diff is shown before the commit.
            if (!this.RaftPipelineInfo.Exists && !validation.Errors.Any() && !validation.Warnings.Any())
            {
                //create a a new pipeline when not errors or warnings
                Save();
                return;
            }

            this.Title = pipeline.Name + " Pipeline";
            // This stylesheet is loaded for the diff view that GetDifferences builds.
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/Resources/StyleSheets/ConfigFileDiffs.css"));
            this.MainContent.Add
            (
                PipelineEditorPage.CreatePageBanner(this.ApplicationId, this.Title),

                new ContentContainer
                (
                    new InfoBox
                    (
                        InfoBoxType.Information,
                        new H2($"There are unsaved changes to the {pipeline.Name} pipeline."),
                        new P("A pipeline may be created with warnings, but it will likely cause problems and unexpected behaviors.") { Visible = validation.Warnings.Any() },
                        new ActionButtonContainer
                        (
                            new ButtonLink { InnerText = "Continue Editing", Class = "button solid grey", Href = PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId) },
                            new PostBackButtonLink("Commit Changes" + (validation.Warnings.Any() ? " Anyways" : ""), Save)
                        )
                    ) { Visible = !validation.Errors.Any() },
                    new InfoBox
                    (
                        InfoBoxType.Error,
                        new H2($"Cannot save pipeline {pipeline.Name} due to errors."),
                        new Ul(validation.Errors.Select(e => new Li(e))),
                        new ActionButtonContainer(new ButtonLink { InnerText = "Fix Errors", Class = "button solid grey", Href = PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId) })
                    ) { Visible = validation.Errors.Any() },
                    new TitledContainer("Warnings", new Ul(validation.Warnings.Select(e => new Li(e)))) { Visible = validation.Warnings.Any() },
                    this.GetDifferences()
                )
            );

            // Save serves both the immediate-create path above and the commit button's postback.
            void Save()
            {
                RaftItems.WriteItem(this.PipelineId, pipeline.ToJson());
                // The working file and the cache are cleared after the write, so later loads read
                // the stored item.
                DeleteWorkingFile(this.PipelineId.ToString());
                PipelineCache.InvalidateAll();
                this.Context.Response.Redirect(PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId));
            }
        }

        /// <summary>
        /// Builds a text diff of the stored pipeline's JSON against the working copy's JSON. Each
        /// removed, added or unchanged run becomes a span, and the delete and insert classes mark
        /// the changes. The spans sit inside a pre element, so the JSON's line breaks and
        /// indentation stay intact.
        /// </summary>
        private ISimpleControl GetDifferences()
        {
            // There isn't an old Pipeline
            if (!this.RaftPipelineInfo.Exists)
                return new LiteralHtml();

            var diffs = new Pre
            {
                Class = "diffs",
            };
            var oldPipeline = this.RaftPipelineInfo.Pipeline.ToJson();
            var newPipeline = this.WorkingPipeline.ToJson();

            foreach (var difference in Diff.FindDifferences(oldPipeline, newPipeline))
            {
                if (difference.DifferenceType == TextDifferenceType.Removed)
                {
                    diffs.Controls.Add(new Span(difference.Text)
                    {
                        Class = "delete"
                    });
                }
                else if (difference.DifferenceType == TextDifferenceType.Added)
                {
                    diffs.Controls.Add(new Span(difference.Text)
                    {
                        Class = "insert",
                    });
                }
                else
                {
                    // Unchanged runs are kept so that changes are shown in their context.
                    diffs.Controls.Add(new Span(difference.Text));
                }
            }

            return new TitledContainer("Review Unsaved Changes", new Div(diffs));
        }
    }
}
