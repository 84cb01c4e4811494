/*
 * Builds a form with one text area holding the plan's current text and a Save button. The button's
 * postback handler compiles the text and writes it only when compilation produces a script. PlanId
 * and ReturnUrl come from the query string, and BuildUrl produces such a URL. ReturnUrl decides
 * whether a successful save redirects or closes the modal window. When the plan can't be found,
 * only the lookup's error is shown.
 */
using System.Linq;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.WebApplication.Pages.Plans.Editor
{
    /// <summary>
    /// Edits the OtterScript of a plan (a script raft item) as text; the text must compile before it
    /// is saved, and each save writes a new version of the item.
    /// </summary>
    [CanonicalUrl("/plans/editor")]
    [PageTitle("Edit OtterScript")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePlans)]
    internal sealed class PlanEditorPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [RaftItemIdQueryStringArgument]
        public RaftItemId PlanId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        /// <summary>
        /// A global application id is reported as null; any other application id is passed on as
        /// its number.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.PlanId.ApplicationId.IsGlobal ? (int?)null : this.PlanId.ApplicationId.Id;

        public static string BuildUrl(RaftItemId planId, string returnUrl) => HttpArgumentProvider.BuildUrl<PlanEditorPage>(Arg(nameof(PlanId), planId), Arg(nameof(ReturnUrl), returnUrl));

        protected override void CreateChildControls()
        {
            this.Title = "Edit " + this.PlanId.ToAppRelativeId() + " OtterScript";

            var item = RaftItems.GetItem(this.PlanId);
            // A missing plan shows the lookup's error and returns, so neither the text area nor
            // the Save button is built.
            if (!item.Exists)
            {
                this.MainContent.Add(InfoBox.Error(item.Error));
                return;
            }

            // Starts empty; the Save handler fills it with compile errors, and it is added above
            // the form so those errors show over the text area.
            var errors = new Div();
            var txtScript = new AhTextArea { Rows = 30, Value = item.Item.ReadAllText() };
            txtScript.Attributes["style"] = "width:100%; font-family:monospace";

            var btnSave = new PostBackButtonLink("Save", () =>
            {
                // A null text area value compiles as empty text, and the same substitution is used
                // for the write, so the saved text is exactly what was compiled.
                var compiled = Compiler.CompileText(txtScript.Value ?? string.Empty);
                if (compiled.Script == null)
                {
                    errors.Controls.Add(InfoBox.Error(new Ul(compiled.Errors.Select(e => new Li($"Line {e.LineNumber}: {e.Message}")))));
                    return;
                }

                RaftItems.WriteItem(this.PlanId, txtScript.Value ?? string.Empty);
                // An empty or absent ReturnUrl closes the modal window instead of redirecting.
                if (!string.IsNullOrEmpty(this.ReturnUrl))
                    this.Context.Response.Redirect(this.ReturnUrl);
                else
                    this.CloseModalWindow(true);
            });

            this.MainContent.Add(
                errors,
                new SlimFormField("OtterScript:", txtScript),
                new ActionButtonContainer(btnSave)
            );
        }
    }
}
