/*
 * Builds the web control that prompts for a release template variable. CreateInput picks one of
 * four private VariableTemplateInput classes from the variable's type and list settings, and seeds
 * it with a current value. Each class reads the entered value back as a string through Value.
 * Multiple-choice lists use list text of the form @(a, b) in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Applications
{
    public static class VariableTemplateTypeExtensions
    {
        /// <summary>
        /// The input that prompts for <paramref name="variable"/>: a checkbox, a list (one value, or
        /// several when the variable allows it) or a text box, filled with the value the context
        /// already has or else the variable's initial value.
        /// </summary>
        public static VariableTemplateInput CreateInput(this VariableTemplateType type, TemplateVariable variable, VariableTemplateContext context)
        {
            if (variable == null)
                throw new ArgumentNullException(nameof(variable));

            // A value already in the context wins, even an empty one; only a missing name falls
            // back to InitialValue.
            string current = context != null && context.Variables.TryGetValue(variable.Name, out var value) ? value : variable.InitialValue;

            if (type == VariableTemplateType.Checkbox)
                return new CheckboxInput(variable, current);
            // A list becomes a choice only when it has values and is restricted or multiple, and
            // ListMultiple takes precedence. An unrestricted single list, or one without values,
            // falls through to a free text box.
            if (type == VariableTemplateType.List && variable.ListValues != null && variable.ListValues.Length > 0 && (variable.ListRestrict || variable.ListMultiple))
                return variable.ListMultiple ? (VariableTemplateInput)new MultipleListInput(variable, current) : new ListInput(variable, current);
            return new TextInput(variable, current);
        }

        private static SlimFormField Field(TemplateVariable variable, params object[] content) => new SlimFormField(variable.Name + ":", content) { HelpText = variable.Description };

        private sealed class TextInput : VariableTemplateInput
        {
            private readonly AhTextInput input;

            public TextInput(TemplateVariable variable, string current)
            {
                this.input = new AhTextInput { Value = current, Required = variable.Required };
                this.Controls.Add(Field(variable, this.input));
            }

            public override string Value => this.input.Value;
        }

        private sealed class CheckboxInput : VariableTemplateInput
        {
            private readonly AhCheckboxInput input;

            public CheckboxInput(TemplateVariable variable, string current)
            {
                // Only text that parses as a boolean true checks the box: "True" does, "yes" and
                // null don't. The description is the checkbox's label, so Field isn't used and no
                // help text is shown.
                this.input = new AhCheckboxInput { Checked = bool.TryParse(current, out bool b) && b, LabelText = variable.Description ?? variable.Name };
                this.Controls.Add(new SlimFormField(variable.Name + ":", this.input));
            }

            public override string Value => this.input.Checked ? "true" : "false";
        }

        private sealed class ListInput : VariableTemplateInput
        {
            private readonly SelectList input;

            public ListInput(TemplateVariable variable, string current)
            {
                var items = new List<SelectListItem>();
                // An optional list gets an empty first item so that no value can be chosen.
                if (!variable.Required)
                    items.Add(new SelectListItem(string.Empty, string.Empty));
                // The current value selects an item ignoring case; the item keeps the list's own
                // spelling.
                items.AddRange(variable.ListValues.Select(v => new SelectListItem(v, v, string.Equals(v, current, StringComparison.OrdinalIgnoreCase))));
                this.input = new SelectList(items) { Required = variable.Required };
                this.Controls.Add(Field(variable, this.input));
            }

            public override string Value => this.input.SelectedValue;
        }

        /// <summary>One checkbox a list value; the value is the OtterScript list of the checked ones, @(a, b).</summary>
        private sealed class MultipleListInput : VariableTemplateInput
        {
            private readonly List<(string value, AhCheckboxInput input)> inputs = new List<(string, AhCheckboxInput)>();

            public MultipleListInput(TemplateVariable variable, string current)
            {
                var selected = new HashSet<string>(SplitList(current), StringComparer.OrdinalIgnoreCase);
                foreach (var v in variable.ListValues)
                    this.inputs.Add((v, new AhCheckboxInput { LabelText = v, Checked = selected.Contains(v) }));
                this.Controls.Add(Field(variable, this.inputs.Select(i => (object)new Div(i.input)).ToArray()));
            }

            public override string Value
            {
                get
                {
                    var values = this.inputs.Where(i => i.input.Checked).Select(i => i.value).ToList();
                    // With a and c checked this returns @(a, c); with none checked it returns
                    // null, not an empty list.
                    return values.Count == 0 ? null : "@(" + string.Join(", ", values) + ")";
                }
            }

            private static IEnumerable<string> SplitList(string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                    return Enumerable.Empty<string>();
                value = value.Trim();
                // The @( ) wrapper is stripped only when present, so plain comma text is accepted
                // too: " @(a, ,b) " gives a and b, with blanks dropped.
                if (value.StartsWith("@(") && value.EndsWith(")"))
                    value = value.Substring(2, value.Length - 3);
                return value.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0);
            }
        }
    }
}
