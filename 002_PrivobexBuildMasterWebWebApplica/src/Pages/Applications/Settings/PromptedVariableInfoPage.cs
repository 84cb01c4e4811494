/*
 * Explains, in a modal, that a variable named in a release template has no value at application
 * scope, and offers a link to create one. The template is loaded from its raft item id, and the
 * variable is looked up by name. When either is missing, the modal closes without content.
 */
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Rafts;
using Privobex.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using A = Privobex.Web.Controls.SimpleHtml.A;


namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    [ModalPage(Height = 300)]
    [CanonicalUrl("/variables/prompt-info")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewVariables)]
    internal sealed class PromptedVariableInfoPage : BuildMasterSimplePage, IApplicationHandler
    {
        public ApplicationId ApplicationId { get; set; }

        [RaftItemIdQueryStringArgument]
        public RaftItemId ReleaseTemplateId { get; set; }

        [QueryStringArgument]
        public string VariableName { get; set; }

        public static string BuildUrl(ApplicationId applicationId, RaftItemId releaseTemplateId, string variableName) =>
            BuildUrlBase<PromptedVariableInfoPage>(
                applicationId,
                Arg(nameof(ReleaseTemplateId), releaseTemplateId),
                Arg(nameof(VariableName), variableName)
            );

        protected override void CreateChildControls()
        {
            var loadResults = ReleaseTemplate.LoadFromRaft(this.ReleaseTemplateId);
            var template = loadResults.ReleaseTemplate;
            // VariableName may carry leading sigils, which FindVariable strips before matching.
            // The title, message and create link below use the name exactly as given.
            var variable = FindVariable(template, this.VariableName);

            // Also covers a template that failed to load, since FindVariable returns null for a
            // null template.
            if (variable == null)
            {
                this.CloseModalWindow();
                return;
            }

            this.Title = this.VariableName + " Variable Prompt";

            // The template link targets _parent, so the overview page replaces the window hosting
            // the modal instead of loading inside it.
            this.MainContent.Add(
                InfoBox.Info(
                    new P(
                        "The ", this.VariableName, " variable is specified in the ",
                        new A(Pages.ReleaseTemplates.ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.ReleaseTemplateId), template.Name) { Target = "_parent" },
                        " release template,",
                        " but a variable value does not exist at the application scope. "
                    )
                ),
                new ActionButtonContainer(
                    new ButtonLink(
                        Variables.CreateOrEditVariablePage.BuildUrl(this.VariableName, (int?)this.ApplicationId),
                        "Create Application Variable"
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        private static TemplateVariable FindVariable(ReleaseTemplate template, string variableName)
        {
            // A null or blank name can never match, so it returns null before any trimming.
            if (template == null || string.IsNullOrWhiteSpace(variableName))
                return null;

            // TrimStart removes every leading '$', '%' or '@', so "$Version" and "%@Version" both
            // become "Version". Sigils after the first other character are kept.
            var unprefixedName = variableName.TrimStart('$', '%', '@');

            // Matching ignores case, so "$version" finds a template variable named "Version". When
            // names collide, the first match in template order wins.
            return template.TemplateVariables.FirstOrDefault(v => string.Equals(v.Name, unprefixedName, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
