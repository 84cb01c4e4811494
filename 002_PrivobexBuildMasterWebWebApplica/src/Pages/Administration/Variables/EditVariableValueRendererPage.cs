/*
 * Edits a value renderer in a modal page. It loads the row when an id is given and encodes the
 * row's scope into one select value. On save, it decodes that value back into an application id or
 * a group id before calling a single create-or-update procedure.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables
{
    /// <summary>
    /// Creates a legacy variable value renderer (no id) or edits one: the variable name, the
    /// application or group it is for (or all), and the text its values are shown as.
    /// </summary>
    [ModalPage]
    [PageTitle("Create Value Renderer")]
    [CanonicalUrl("/administration/variables/value-renderers/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageAdvancedGlobalVariables)]
    internal sealed class EditVariableValueRendererPage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? VariableValueRendererId { get; set; }

        public static string BuildUrl(int? variableValueRendererId = null) => HttpArgumentProvider.BuildUrl<EditVariableValueRendererPage>(Arg(nameof(VariableValueRendererId), variableValueRendererId));

        protected override void CreateChildControls()
        {
            // With no id, renderer stays null and the page creates a new one; a null lookup result
            // has the same effect.
            var renderer = this.VariableValueRendererId == null ? null : DB.VariableValueRenderers_GetVariableValueRenderer(this.VariableValueRendererId);
            if (renderer != null)
                this.Title = $"Edit {renderer.Variable_Name} Value Renderer";

            var txtName = new AhTextInput { Required = true, Value = renderer?.Variable_Name };

            // "a:" and "g:" tell an application from a group; the empty value is every application.
            var ddlScope = new Select(
                new Option("(all applications)", ""),
                DB.ApplicationGroups_GetApplicationGroups().Select(g => new Option("Group: " + g.ApplicationGroup_Name, "g:" + g.ApplicationGroup_Id)),
                ApplicationCache.GetApplications(false).Select(a => new Option(a.Application_Name, "a:" + a.Application_Id))
            )
            {
                // The application is checked first, so a row with both ids set shows as that
                // application.
                SelectedValue = renderer?.Application_Id != null ? "a:" + renderer.Application_Id
                    : renderer?.ApplicationGroup_Id != null ? "g:" + renderer.ApplicationGroup_Id
                    : ""
            };

            var txtRender = new AhTextArea { Required = true, Rows = 8, Value = renderer?.Render_Text };

            this.MainContent.Add(
                new SlimFormField("Variable name:", txtName),
                new SlimFormField("Applies to:", ddlScope),
                new SlimFormField("Render as:", txtRender),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // Decoding mirrors the encoding above. For example, "g:7" gives group 7
                        // and no application, "a:12" gives application 12 and no group, and ""
                        // leaves both null, meaning all applications.
                        var scope = ddlScope.SelectedValue ?? "";
                        // The loaded row's id makes this an update; for a create it is null. The
                        // render text is saved untrimmed, unlike the name.
                        DB.VariableValueRenderers_CreateOrUpdateVariableValueRenderer(
                            Variable_Name: txtName.Value.Trim(),
                            ApplicationGroup_Id: scope.StartsWith("g:") ? AH.ParseInt(scope.Substring(2)) : null,
                            Application_Id: scope.StartsWith("a:") ? AH.ParseInt(scope.Substring(2)) : null,
                            Render_Text: txtRender.Value,
                            VariableValueRenderer_Id: renderer?.VariableValueRenderer_Id
                        );
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
