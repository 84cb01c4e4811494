/*
 * Turns BuildMaster release or build variables into HTML controls for overview pages. The
 * constructors build a VariableTemplateContext from the model and read the template's custom
 * renderers into a case-insensitive name lookup. Every CreateRenderer overload ends in the same
 * choice: a sensitive variable is hidden, a variable with a custom renderer gets a control that
 * evaluates it asynchronously, and any other variable is shown as HTML-encoded text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.VariableTemplates;
using static Privobex.PrivobexLib;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Variables
{
    public sealed partial class VariableValueRendererFactory
    {
        /// <summary>
        /// Keyed by variable name with a case-insensitive comparer; each entry builds a control
        /// from a value and the shared context.
        /// </summary>
        private readonly Dictionary<string, Func<RuntimeValue, VariableTemplateContext, ISimpleControl>> renderers;
        private VariableTemplateContext context;

        /// <summary>
        /// Variable values are stored as bytes and decoded as UTF-8 text; ToDictionary throws if
        /// two variables share a name.
        /// </summary>
        public VariableValueRendererFactory(ReleaseModel release) : this(
            new VariableTemplateContext(
                release.Release.Application_Id,
                release.ReleaseId,
                release.Variables.ToDictionary(v => v.Variable_Name, v => UTF8Encoding.GetString(v.Variable_Value))),
            release.ReleaseTemplate)
        {
        }
        /// <summary>
        /// Build_Id is also passed, and Application_Id is read through .Value, so a build with no
        /// application id throws here.
        /// </summary>
        public VariableValueRendererFactory(BuildModel build) : this(
            new VariableTemplateContext(
                build.Build.Application_Id.Value,
                build.Build.Release_Id,
                build.Build.Build_Id,
                null,
                build.BuildVariables.ToDictionary(v => v.Variable_Name, v => UTF8Encoding.GetString(v.Variable_Value))),
            build.ReleaseTemplate)
        {
        }

        /// <summary>
        /// Renders the variables of <paramref name="context"/>: a variable that the release template
        /// gives a custom renderer (an OtterScript expression of $Value) is shown as that expression's
        /// value; any other is shown as its text.
        /// </summary>
        private VariableValueRendererFactory(VariableTemplateContext context, ReleaseTemplate template)
        {
            this.context = context;
            this.renderers = new Dictionary<string, Func<RuntimeValue, VariableTemplateContext, ISimpleControl>>(StringComparer.OrdinalIgnoreCase);
            // A null template yields no renderers, and entries with a blank name or blank renderer
            // are skipped. Names that differ only in case overwrite each other, and the last one
            // wins.
            foreach (var variable in (template?.TemplateVariables ?? new List<TemplateVariable>()).Where(v => !string.IsNullOrWhiteSpace(v.Name) && !string.IsNullOrWhiteSpace(v.CustomRenderer)))
            {
                // The lambda captures only the renderer text, not the whole template variable.
                var renderer = variable.CustomRenderer;
                this.renderers[variable.Name] = (value, ctx) => new CustomVariableValueRenderer(renderer, ctx, value);
            }
        }

        public ISimpleControl CreateRenderer(BuildMasterVariable variable)
        {
            // Checked first, so a sensitive value never reaches a custom renderer or the
            // plain-text output.
            if (variable.Sensitive)
                return new I("(hidden)") { Title = "This variable is marked sensitive, therefore its value is hidden from overview pages." };

            // Looks up the bare name; because of the comparer, "Foo" and "foo" find the same
            // renderer.
            if (renderers.TryGetValue(variable.Name.Name, out var factory))
                return factory(variable.Value, this.context);
            else
                return new LiteralHtml(WebUtility.HtmlEncode(variable.UnprocessedValue), otherControlsAreEncoded: true);
        }
        /// <summary>
        /// Release and build rows are wrapped so they follow the same sensitive/custom/plain rules.
        /// </summary>
        public ISimpleControl CreateRenderer(ReleaseVariables variable)
        {
            return this.CreateRenderer(new BuildMasterVariable(variable));
        }
        public ISimpleControl CreateRenderer(BuildVariables variable)
        {
            return this.CreateRenderer(new BuildMasterVariable(variable));
        }

        /// <summary>
        /// Its content is added during InitializeAsync rather than in the constructor.
        /// </summary>
        private sealed class CustomVariableValueRenderer : Privobex.Web.Controls.SimplePageControl
        {
            private readonly string customRenderer;
            private readonly Privobex.BuildMaster.IBuildMasterContext bmContext;
            private readonly RuntimeValue value;

            public CustomVariableValueRenderer(string customRenderer, VariableTemplateContext context, RuntimeValue value)
            {
                this.customRenderer = customRenderer;
                // The expression is evaluated against the project, release and build ids from the
                // template context.
                this.bmContext = new SimpleBuildMasterContext(projectId: context.ProjectId, releaseId: context.ReleaseId, buildId: context.BuildId);
                this.value = value;
            }

            protected override async Task InitializeAsync()
            {
                try
                {
                    // Binds the value under the name "Value" with its own value type, so the
                    // expression can refer to $Value.
                    var tempVar = new BuildMasterVariable(new RuntimeVariableName("Value", this.value.ValueType), this.value, BuildMasterVariableScope.PlanEmbeddedTemplate);
                    // The temporary variable is the only one passed to the evaluation context.
                    var result = await ProcessedString.Parse(this.customRenderer).EvaluateValueAsync(new BuildMasterVariableEvaluationContext(this.bmContext, new[] { tempVar }));
                    // The evaluated result is added as HTML; the tooltip keeps the original value.
                    this.Controls.Add(new Span(new LiteralHtml(result.ToString())) { Title = "This variable has a custom value renderer, the original value is: " + value.ToString() });
                }
                catch (Exception ex)
                {
                    // Parse and evaluation errors alike become an error block showing the raw
                    // value and the message, so the page still renders.
                    this.Controls.Add(new InfoBlock(value) { BlockType = InfoBlockType.Error, Solid = false, Title = "There was an error rendering this variable's value: " + ex.Message });
                }
            }
        }
    }
}
