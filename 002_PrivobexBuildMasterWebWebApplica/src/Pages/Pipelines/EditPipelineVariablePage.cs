/*
 * Renders a modal form that creates, edits or renames one variable on the working pipeline. The
 * variable is pipeline-wide, or belongs to the named stage when a stage name is given.
 * CreateChildControls picks the variable dictionary and prefills the name, value and sensitive
 * flag from any existing entry. The save postback writes the entry back into that same dictionary,
 * then saves the working pipeline and closes. The typed name first passes through
 * RemoveVariablePrefix, so a leading sigil that matches the shape of the value is dropped.
 */
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [ModalPage(Width = 600, Height = 500)]
    [CanonicalUrl("/pipelines/variable")]
    [SecuredTaskRequired(BuildMasterSecuredTask.EditPipelines)]
    internal sealed class EditPipelineVariablePage : PipelineEditorPage
    {
        /// <summary>
        /// A null variableName opens the page in create mode, and a null stageName targets the
        /// pipeline's own variables instead of a stage's.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, string variableName = null, string stageName = null)
        {
            return HttpArgumentProvider.BuildUrl<EditPipelineVariablePage>(
                Arg(nameof(PipelineId), pipelineId),
                Arg(nameof(VariableName), variableName),
                Arg(nameof(StageName), stageName)
            );
        }

        [QueryStringArgument(IsOptional = true)]
        public string StageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string VariableName { get; set; }

        protected override void CreateChildControls()
        {
            if (this.WorkingPipeline == null)
            {
                this.CloseModalWindow();
                return;
            }

            // An empty or missing StageName selects the pipeline-level dictionary. The save
            // handler below mutates whichever dictionary is chosen here.
            var variables = string.IsNullOrEmpty(this.StageName) ? this.WorkingPipeline.Variables : this.WorkingPipeline.Stages.TryGetStage(this.StageName).Variables;

            // Coalescing to an empty string keeps ContainsKey from receiving null when the page is
            // opened to create a variable.
            bool exists = variables.ContainsKey(this.VariableName ?? string.Empty);
            // The indexer is read only when the key exists, so create mode leaves variable null
            // instead of failing on a missing key.
            var variable = exists ? (VariableValueJsonModel?)variables[this.VariableName] : null;
            this.Title = variable != null ? $"Edit {this.VariableName} Pipeline {this.StageName} Variable" : $"Create Pipeline {this.StageName} Variable";

            var txtValue = variable?.Value ?? string.Empty;


            var txtName = new AhTextInput { Value = this.VariableName, Required = true };
            var txtValue2 = new AhTextArea { Rows = 3, Value = txtValue };
            var chkSensitive = new AhCheckboxInput { LabelText = "Obscure the value of this variable from casual viewing", Checked = variable?.Sensitive ?? false };

            var btnSave = new PostBackButtonLink(
                "Save Variable",
                () =>
                {
                    // For example, the name "$Foo" with the value "bar" is stored as "Foo".
                    string name = RemoveVariablePrefix(txtName.Value, txtValue2.Value);
                    // Comparing against the original name lets an edited name drop the old key, so
                    // no stale duplicate is left behind.
                    if (exists && !string.Equals(this.VariableName, name))
                    {
                        // renamed
                        variables.Remove(this.VariableName);
                    }

                    // Indexer assignment either adds the key or overwrites it, so saving under an
                    // unchanged name replaces the entry.
                    variables[name] = new VariableValueJsonModel(txtValue2.Value, chkSensitive.Checked);
                    this.SaveWorkingPipelineAndClose();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Value:", txtValue2),
                new SlimFormField("Sensitive:", chkSensitive),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        private static string RemoveVariablePrefix(string name, string value)
        {
            bool select = value?.StartsWith("@(") == true
                ? (name?.StartsWith("@") ?? false)
                : value?.StartsWith("%(") == true ? (name?.StartsWith("%") ?? false) : (name?.StartsWith("$") ?? false);
            return name?.Substring(select ? 1 : 0);
        }
    }
}
