/*
 * Acts as the review step between editing and committing a release template. Without a working
 * template nothing is rendered. An unchanged template redirects back to the overview. A brand-new
 * template that validates with no errors or warnings is committed immediately. Otherwise the page
 * shows a commit box (hidden when there are errors), an error box, a warnings list and, for
 * existing templates, a diff of the stored JSON against the working JSON. Commit writes the
 * working template to the raft, deletes the working file and returns to the overview.
 */
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Util.Files;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [CanonicalUrl("/release-templates/save")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ReleaseTemplates_Manage)]
    [PageTitle("Review Changes")]
    internal sealed class SaveReleaseTemplatePage : ReleaseTemplateEditorPageBase
    {
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId)
        {
            return BuildUrlBase<SaveReleaseTemplatePage>(applicationId, Arg("TemplateId", templateId));
        }
        protected override void CreateChildControls()
        {
            // The local Commit writes the template captured here, whether Commit is called
            // directly or from the postback button.
            var template = this.WorkingTemplate;

            if (template == null)
                return;

            if (!this.WorkingTemplateChanged)
            {
                this.Context.Response.Redirect(ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId));
                return;
            }

            var validation = this.WorkingTemplate.ValidateTemplate();
            // Only a new template can skip the review. An existing one always reaches this page,
            // even when it validates cleanly, so the diff can be seen before committing.
            if (!this.RaftTemplateInfo.Exists && !validation.Errors.Any() && !validation.Warnings.Any())
            {
                Commit();
                return;
            }

            // Supplies the delete and insert span styling used by GetDifferences.
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/Resources/StyleSheets/ConfigFileDiffs.css"));
            this.MainContent.Add(
                new BuildMasterBanner(this.ApplicationId, this.Title)
                {
                    { "Release Templates", ListReleaseTemplatesPage.BuildUrl(this.ApplicationId) },
                    { this.WorkingTemplate.Name, ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId) }
                },
                new ContentContainer(
                    new InfoBox(
                        InfoBoxType.Information,
                        new H2("There are unsaved changes to the " + this.TemplateId.ItemName + " job template."),
                        new P("A job template may be created with warnings, but it will likely cause problems and unexpected behaviors.") { Visible = validation.Warnings.Any() },
                        new ActionButtonContainer(
                            new ButtonLink
                            {
                                InnerText = "Continue Editing",
                                Color = ButtonColor.Gray,
                                Href = ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId)
                            },
                            new PostBackButtonLink("Commit Changes" + (validation.Warnings.Any() ? " Anyways" : ""), Commit)
                            {
                                Solid = true,
                            }
                        )
                    )
                    {
                        // The commit box appears only when there are no errors. Warnings alone
                        // leave it visible, with "Anyways" added to the button label and an
                        // explanatory paragraph.
                        Visible = !validation.Errors.Any()
                    },
                    new InfoBox(
                        InfoBoxType.Danger,                        
                        new H2("Cannot save pipeline " + this.TemplateId.ItemName +" due to errors."),
                        new Ul(validation.Errors.Select(e => new Li(e))),
                        new ActionButtonContainer(
                            new ButtonLink
                            {
                                InnerText = "Fix Errors",
                                Color = ButtonColor.Gray,
                                Solid = true,
                                Href = ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId)
                            }
                        )
                    )
                    {
                        // When there are errors, only the "Fix Errors" link back to the overview
                        // is offered.
                        Visible = validation.Errors.Any()
                    },
                    new TitledContainer(
                        "Warnings",
                        new Ul(validation.Warnings.Select(e => new Li(e)))
                    )
                    {
                        Visible = validation.Warnings.Any()
                    },
                    GetDifferences()
                )
            );

            // This local function is shared by the immediate-commit path and the postback button.
            // The stored item is written before the working file is deleted, and the redirect goes
            // to the overview rather than the list.
            void Commit()
            {
                RaftItems.WriteItem(this.TemplateId, template.ToJson());
                DeleteWorkingFile(this.TemplateId.ToString());
                this.Context.Response.Redirect(ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId));
            }
        }
        /// <summary>
        /// Returns an empty literal for a new template, since there is no stored JSON to compare
        /// against. Otherwise each diff chunk becomes a span classed delete or insert, and
        /// unchanged text is added without a class, all inside a pre block.
        /// </summary>
        private ISimpleControl GetDifferences()
        {
            if (!this.RaftTemplateInfo.Exists)
                return new LiteralHtml();

            var diffBody = new Pre { Class = "diffs" };

            var current = this.RaftTemplateInfo.ReleaseTemplate.ToJson();
            var modified = this.WorkingTemplate.ToJson();
            var differences = Util.Files.Diff.FindDifferences(current, modified);
            foreach (var diff in differences)
            {
                if (diff.DifferenceType == TextDifferenceType.Delete)
                    diffBody.Controls.Add(new Span(diff.Text) { Class = "delete" });
                else if (diff.DifferenceType == TextDifferenceType.Insert)
                    diffBody.Controls.Add(new Span(diff.Text) { Class = "insert" });
                else
                    diffBody.Controls.Add(new Span(diff.Text));
            }

            return new TitledContainer("Review Unsaved Changes", new Div(diffBody));
        }
    }
}
