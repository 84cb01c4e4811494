/*
 * Edits one template variable of the working release template in a modal, or adds a new one when
 * no index is given. CreateChildControls reads the variable at VariableIndex, fills the form
 * controls from it and lays them out with Hideable rules driven by the type dropdown and
 * checkboxes. The Save postback writes the controls back into the variable, appending it to
 * TemplateVariables first if it is new. If the chosen type has persistent properties, the template
 * is saved and the browser goes to EditReleaseTemplateVariableSourcePage for the same index;
 * otherwise the template is saved and the modal closes.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [ModalPage]
    [CanonicalUrl("/release-templates/edit/variable")]
    [PageTitle("Edit Template Variable")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Operations_Releases_ManageTemplates)]
    internal sealed class EditReleaseTemplateVariablePage : ReleaseTemplateEditorPageBase
    {
        /// <summary>
        /// Leaving variableIndex null gives a URL for adding a new variable rather than editing an
        /// existing one.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId, int? variableIndex = null)
        {
            return BuildUrlBase<EditReleaseTemplateVariablePage>(applicationId, Arg("TemplateId", templateId), Arg("VariableIndex", variableIndex));
        }

        /// <summary>
        /// When absent, the page works on a new variable; the Save handler sets it to the position
        /// where that variable was appended.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? VariableIndex { get; set; }

        protected override void CreateChildControls()
        {
            // With no working template there is nothing to edit, so the modal closes before any
            // controls are built.
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow();
                return;
            }

            // For a new entry variable stays null, and the reads below use null-conditional access
            // so the form starts blank or with defaults.
            var variable = this.VariableIndex == null ? null : this.WorkingTemplate.TemplateVariables[this.VariableIndex.Value];

            // Extension types are offered after the three built-in options, each with
            // ComponentTypeNameAndAssembly as its option value.
            var types = ExtensionsManager.GetComponentsByBaseClass<VariableTemplateType>().ToList();

            var ddlType = new Select(
                new Option("Text", "Text"),
                new Option("List", "List"),
                new Option("Checkbox", "Checkbox")
            );
            ddlType.Items.Add(types.Select(e => new Option(e.Name, e.ComponentTypeNameAndAssembly)));

            // Built-in types are selected by their description string, which matches an option
            // only if it is "Text", "List" or "Checkbox". Other types are selected by full type
            // name plus assembly simple name, e.g. "Ns.MyType,MyAssembly", the same form as the
            // extension option values.
            if (variable?.Type?.IsBasicType == true)
            {
                ddlType.SelectedValue = variable.Type.GetDescription().ToString();
            }
            else if (variable?.Type != null)
            {
                var type = variable.Type.GetType();
                ddlType.SelectedValue = type.FullName + "," + type.Assembly.GetName().Name;
            }

            // Each usage checkbox shows one flag of the Usage bit field; for a new variable all
            // three start unchecked.
            var chkReleaseUsage = new AhCheckboxInput("Create Release") { Checked = variable?.Usage.HasFlag(TemplateVariableUsage.Release) ?? false };
            var chkBuildUsage = new AhCheckboxInput("Create Build") { Checked = variable?.Usage.HasFlag(TemplateVariableUsage.Build) ?? false };
            var chkDeployUsage = new AhCheckboxInput("Deploy Build") { Checked = variable?.Usage.HasFlag(TemplateVariableUsage.Deploy) ?? false };

            // Suggestions are the stage names of every existing pipeline accessible to the
            // application, de-duplicated and sorted, so a stage shared by two pipelines appears
            // once.
            var stageNames = (from info in PipelineCache.GetPipelinesAccessibleToApplication(this.ApplicationId, false, false)
                              where info.Exists
                              from stage in info.Pipeline.Stages
                              select stage.Name).Distinct().OrderBy(s => s).ToList();

            // Tag creation lets a user enter stage names that are not among the suggestions; an
            // empty selection shows "prompt in all stages".
            var ddlPipelineStageNames = new TagTextBox2(stageNames, variable?.PipelineStageNames ?? new string[0])
            {
                AllowTagCreation = true,
                Placeholder = "prompt in all stages"
            };

            var txtName = new AhTextInput
            {
                Value = variable?.Name,
                Required = true,
                ServerValidate = CommonNameValidator.Variable
            };
            var txtDescription = new AhTextInput { Value = variable?.Description };
            var txtInitialValue = new AhTextInput { Value = variable?.InitialValue, Placeholder = "not set" };

            // The checkbox form of the initial value is checked only when the stored string parses
            // as true, e.g. "True" or "true"; null or "yes" leave it unchecked.
            var chkInitialValue = new AhCheckboxInput { Checked = bool.TryParse(variable?.InitialValue, out var b) && b, LabelText = "Initially checked" };
            var chkRequired = new AhCheckboxInput { Checked = variable?.Required ?? false, LabelText = "Value is required" };
            var chkSensitive = new AhCheckboxInput { Checked = variable?.Sensitive ?? false, LabelText = "Obscure the value of this variable from casual viewing" };
            var chkCustomRendering = new AhCheckboxInput { Checked = !string.IsNullOrEmpty(variable?.CustomRenderer), LabelText = "Customize the rendering (display) of the value of this variable" };
            var txtCustomRendering = new AhTextArea { Value = variable?.CustomRenderer, Placeholder = "$Value" };

            // For a new variable, restricting to list items defaults to on while multiple
            // selection defaults to off.
            var chkListRestrict = new AhCheckboxInput { Checked = variable?.ListRestrict ?? true, LabelText = "Restrict value to items in list" };
            var chkListMultiple = new AhCheckboxInput { Checked = variable?.ListMultiple ?? false, LabelText = "Allow multiple items" };

            // Stored list values are shown one per line, the same layout the save handler splits
            // on.
            var txtListValues = new AhTextArea
            {
                Rows = 3,
                Value = variable?.ListValues == null ? null : string.Join(Environment.NewLine, variable.ListValues)
            };

            // A new variable is appended before its fields are set, and VariableIndex is set to
            // its position so the redirect below can address it.
            var btnSave = new PostBackButtonLink("Save Variable", () =>
            {
                if (variable == null)
                {
                    variable = new TemplateVariable();
                    this.VariableIndex = this.WorkingTemplate.TemplateVariables.Count;
                    this.WorkingTemplate.TemplateVariables.Add(variable);
                }

                variable.Name = txtName.Value.Trim();
                variable.Description = txtDescription.Value.Trim();
                // Built-in names map to the shared static instances; any other value is an
                // extension type name, instantiated fresh through its parameterless constructor,
                // so the type object held before is replaced.
                switch (ddlType.SelectedValue)
                {
                    case "Text":
                        variable.Type = VariableTemplateType.Text;
                        break;
                    case "List":
                        variable.Type = VariableTemplateType.List;
                        break;
                    case "Checkbox":
                        variable.Type = VariableTemplateType.Checkbox;
                        break;
                    default:
                        variable.Type = (VariableTemplateType)Activator.CreateInstance(PrivobexExtensionsManager.GetPossiblyExtensibleType(ddlType.SelectedValue));
                        break;
                }
                // Usage is rebuilt from the three checkboxes with bitwise OR, e.g. Create Release
                // and Deploy Build checked gives Release | Deploy.
                variable.Usage = (chkReleaseUsage.Checked ? TemplateVariableUsage.Release : TemplateVariableUsage.None)
                    | (chkBuildUsage.Checked ? TemplateVariableUsage.Build : TemplateVariableUsage.None)
                    | (chkDeployUsage.Checked ? TemplateVariableUsage.Deploy : TemplateVariableUsage.None);
                // Stage names only apply to deploy prompts; without Deploy usage they are cleared
                // to null.
                variable.PipelineStageNames = chkDeployUsage.Checked ? ddlPipelineStageNames.SelectedTags.ToList() : null;
                // Checkbox variables store the literal "true" or "false"; other types take the
                // text box value as entered.
                variable.InitialValue = variable.Type == VariableTemplateType.Checkbox ? (chkInitialValue.Checked ? "true" : "false") : txtInitialValue.Value;
                variable.Required = chkRequired.Checked;
                // Both display options are reset first and then at most one is set; Sensitive wins
                // over a custom renderer if both checkboxes are checked.
                variable.Sensitive = false;
                variable.CustomRenderer = null;
                if (chkSensitive.Checked)
                {
                    variable.Sensitive = chkSensitive.Checked;
                }
                else if (chkCustomRendering.Checked)
                {
                    variable.CustomRenderer = txtCustomRendering.Value;
                }

                // Empty lines are dropped, so "a", blank, "b" gives two values; CRLF and LF line
                // breaks split alike.
                variable.ListValues = variable.Type == VariableTemplateType.List ? txtListValues.Value?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries) : null;
                // The built-in List type and dynamic list types keep the list options from the
                // form; every other type has both cleared to false.
                if (variable.Type == VariableTemplateType.List || variable.Type is DynamicListVariableType)
                {
                    variable.ListRestrict = chkListRestrict.Checked;
                    variable.ListMultiple = chkListMultiple.Checked;
                }
                else
                {
                    variable.ListRestrict = false;
                    variable.ListMultiple = false;
                }

                // Types with persistent properties need a second step: the template is saved, then
                // the source page is opened for VariableIndex, which is set at this point for both
                // new and existing variables.
                if (Persistence.GetPersistentProperties(variable.Type.GetType(), false).Any())
                {
                    SaveWorkingTemplate(this.TemplateId, this.WorkingTemplate);
                    this.Context.Response.Redirect(EditReleaseTemplateVariableSourcePage.BuildUrl(ApplicationId, TemplateId, this.VariableIndex.Value));
                }
                else
                {
                    this.SaveWorkingTemplateAndClose();
                }
            });

            // Hideable wrappers follow the state of the named control: stage names show only with
            // Deploy Build checked, the initial value switches between text box and checkbox by
            // type, and each display checkbox hides the other.
            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Prompt at:", chkReleaseUsage, chkBuildUsage, chkDeployUsage),
                new Hideable(new SlimFormField("Prompt for stages:", ddlPipelineStageNames))
                {
                    Hideable.ShowIfChecked(chkDeployUsage),
                },
                new SlimFormField("Type:", ddlType),
                new SlimFormField("Initial value:",
                    new Hideable(txtInitialValue) { Hideable.HideIf(ddlType, "Checkbox") },
                    new Hideable(new Div(chkInitialValue)) { Hideable.ShowIf(ddlType, "Checkbox") }
                ),
                new SlimFormField("Options:", new Div(chkRequired)),
                new SlimFormField("Display options:",
                    new Hideable(new Div(chkSensitive)) { Hideable.HideIfChecked(chkCustomRendering) },
                    new Hideable(new Div(chkCustomRendering)) { Hideable.HideIfChecked(chkSensitive) },
                    new Hideable(new Div(txtCustomRendering)) { Hideable.ShowIfChecked(chkCustomRendering) }
                )
            );

            // List options are hidden for Text, Checkbox and every extension type that does not
            // subclass DynamicListVariableType, leaving them visible for List and dynamic list
            // types.
            var collection = new Hideable(new SlimFormField("List options:", new Div(chkListRestrict), new Div(chkListMultiple)))
            {
                Hideable.HideIf(ddlType, "Text"),
                Hideable.HideIf(ddlType, "Checkbox"),
            };
            foreach (var type in types)
            {
                if (!type.ComponentType.IsSubclassOf(typeof(DynamicListVariableType)))
                {
                    collection.Add(Hideable.HideIf(ddlType, type.ComponentTypeNameAndAssembly));
                }
            }

            // List values are shown only for the built-in List type, matching the save logic that
            // keeps ListValues only for that type.
            this.MainContent.Add(
                collection,
                new Hideable(new SlimFormField("List values:", txtListValues)) { Hideable.ShowIf(ddlType, "List") },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
