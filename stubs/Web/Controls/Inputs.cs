// Replacement for the outside Privobex.Web library: form inputs. On a postback the page sets
// each input's value from the posted form by the input's id, then validates it (Required,
// ServerValidate); the error is written beside the input.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>A control that takes its value from the posted form.</summary>
    public interface IPostBackDataHandler
    {
        string ID { get; }
        void LoadPostData(NameValueCollection form);
        ValidationResults Validate();
    }

    public abstract class AhInputBase : Element, IPostBackDataHandler
    {
        protected AhInputBase(string tagName) : base(tagName)
        {
        }

        public bool Required { get; set; }
        /// <summary>The form name the input posts under (its id).</summary>
        public string Key
        {
            get => this.ID;
            set => this.ID = value;
        }
        public Func<string, ValidationResults> ServerValidate { get; set; }
        /// <summary>When true, ServerValidate also runs for an empty value (otherwise only Required checks it).</summary>
        public bool ServerValidateIfNullOrEmpty { get; set; }
        /// <summary>The message shown when ServerValidate refuses the value without giving one, or a text input's value doesn't match its Pattern.</summary>
        public string ValueValidationMessage { get; set; }
        public string Placeholder { get; set; }
        public bool ReadOnly { get; set; }
        public bool AllowBrowserAutoComplete { get; set; }
        public int? MaxLength { get; set; }
        public int? Width { get; set; }
        /// <summary>The message of the last failed validation, written after the input.</summary>
        public string ValidationMessage { get; private set; }

        protected abstract string PostedValue { get; }
        protected abstract void LoadValue(string value);

        void IPostBackDataHandler.LoadPostData(NameValueCollection form) => this.LoadValue(form[this.ID]);

        ValidationResults IPostBackDataHandler.Validate()
        {
            var result = new ValidationResults(true);
            if (this.Required && string.IsNullOrWhiteSpace(this.PostedValue))
                result = new ValidationResults(false, "A value is required.");
            else if (this.ServerValidate != null && (this.ServerValidateIfNullOrEmpty || !string.IsNullOrEmpty(this.PostedValue)))
                result = this.ServerValidate(this.PostedValue) ?? result;
            else if (this is AhTextInput t && !string.IsNullOrEmpty(t.Value) && AhTextInput.CheckType(t.Type, t.Value) is string error)
                result = new ValidationResults(false, error);
            else if (this is AhTextInput p && p.Pattern != null && !string.IsNullOrEmpty(p.Value) && !System.Text.RegularExpressions.Regex.IsMatch(p.Value, "^(?:" + p.Pattern + ")$"))
                result = new ValidationResults(false, p.ValueValidationMessage ?? "The value is not in the required form.");

            this.ValidationMessage = result.IsValid ? null : (result.Message ?? this.ValueValidationMessage ?? "The value is not valid.");
            return result;
        }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("name", this.ID);
            base.WriteAttributes(writer);
            writer.WriteAttribute("placeholder", this.Placeholder);
            if (this.ReadOnly)
                writer.WriteAttribute("readonly", "readonly");
            if (this.Required)
                writer.WriteAttribute("required", "required");
            if (!this.AllowBrowserAutoComplete)
                writer.WriteAttribute("autocomplete", "off");
            if (this.MaxLength != null)
                writer.WriteAttribute("maxlength", this.MaxLength.ToString());
            if (this.Width != null)
                writer.WriteAttribute("style", "width:" + this.Width + "px;" + this.Style);
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            base.WriteHtml(writer);
            if (this.ValidationMessage != null)
            {
                writer.WriteStartTag("span");
                writer.WriteAttribute("class", "validation-error");
                writer.WriteEncodedText(this.ValidationMessage);
                writer.WriteEndTag();
            }
        }
    }

    public class AhTextInput : AhInputBase
    {
        public AhTextInput() : base("input")
        {
        }

        public string Value { get; set; }
        public ValidationType Type { get; set; }
        /// <summary>A regular expression a non-empty value must match (checked by the browser and on postback), or null.</summary>
        public string Pattern { get; set; }

        protected override string PostedValue => this.Value;
        protected override void LoadValue(string value) => this.Value = value;

        protected virtual string InputType => this.Type == ValidationType.Integer || this.Type == ValidationType.IntegerNonZero || this.Type == ValidationType.Number || this.Type == ValidationType.Byte ? "number" : "text";

        /// <summary>The error of a non-empty value that is not of the type, or null.</summary>
        internal static string CheckType(ValidationType type, string value)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            switch (type)
            {
                case ValidationType.Integer:
                    return AH.ParseInt(value) == null ? "An integer is required." : null;
                case ValidationType.IntegerNonZero:
                    return (AH.ParseInt(value) ?? 0) == 0 ? "An integer other than zero is required." : null;
                case ValidationType.Number:
                    return decimal.TryParse(value, System.Globalization.NumberStyles.Number, inv, out _) ? null : "A number is required.";
                case ValidationType.Byte:
                    return byte.TryParse(value, System.Globalization.NumberStyles.Integer, inv, out _) ? null : "A whole number from 0 to 255 is required.";
                case ValidationType.Boolean:
                    return bool.TryParse(value, out _) ? null : "true or false is required.";
                default:
                    return null;
            }
        }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("type", this.InputType);
            base.WriteAttributes(writer);
            writer.WriteAttribute("value", this.Value);
            writer.WriteAttribute("pattern", this.Pattern);
            if (this.AutoCompleteValues != null || this.GetAutoCompleteValues != null)
                writer.WriteAttribute("list", this.ID + "_values");
            if (this.GetAutoCompleteValues != null)
                writer.WriteAttribute("data-autocomplete", this.ID);
        }

        /// <summary>Values the browser suggests while typing (a datalist), or null.</summary>
        public IEnumerable<string> AutoCompleteValues { get; set; }

        /// <summary>
        /// Suggestions asked of the server while typing: the page is posted with __autocomplete (this
        /// input's id) and the typed term; the page makes its controls and answers with these values
        /// as JSON (the posted form is the request's, so other inputs' values can be read from it).
        /// </summary>
        public Func<string, System.Web.HttpContext, System.Threading.Tasks.Task<IEnumerable<string>>> GetAutoCompleteValues { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            base.WriteHtml(writer);
            if (this.Visible && (this.AutoCompleteValues != null || this.GetAutoCompleteValues != null))
                new Element("datalist", (this.AutoCompleteValues ?? Enumerable.Empty<string>()).Select(v => new Option(v, v, false))) { ID = this.ID + "_values" }.WriteHtml(writer);
        }
    }

    /// <summary>A password box; the value is never written back to the browser.</summary>
    public class AhPasswordInput : AhInputBase
    {
        public AhPasswordInput() : base("input")
        {
        }

        public string PasswordValue { get; set; }

        protected override string PostedValue => this.PasswordValue;
        protected override void LoadValue(string value) => this.PasswordValue = value;

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("type", "password");
            base.WriteAttributes(writer);
        }
    }

    public class AhTextArea : AhInputBase
    {
        public AhTextArea() : base("textarea")
        {
        }

        public string Value { get; set; }
        public int? Rows { get; set; }

        protected override string PostedValue => this.Value;
        protected override void LoadValue(string value) => this.Value = value;

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            base.WriteAttributes(writer);
            if (this.Rows != null)
                writer.WriteAttribute("rows", this.Rows.ToString());
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Controls.Clear();
            this.Controls.Add(new LiteralHtml(this.Value, true));
            base.WriteHtml(writer);
        }
    }

    /// <summary>A checkbox with its label. An unchecked box posts nothing, so it reads as false.</summary>
    public class AhCheckboxInput : AhInputBase
    {
        public AhCheckboxInput() : base("input")
        {
        }
        public AhCheckboxInput(string labelText) : this() => this.LabelText = labelText;

        public bool Checked { get; set; }
        public string LabelText { get; set; }
        /// <summary>Attributes of the label that holds the checkbox.</summary>
        public IDictionary<string, string> LabelAttributes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        protected override string PostedValue => this.Checked ? "true" : null;
        protected override void LoadValue(string value) => this.Checked = value != null && value != "false";

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("type", "checkbox");
            base.WriteAttributes(writer);
            writer.WriteAttribute("value", "true");
            if (this.Checked)
                writer.WriteAttribute("checked", "checked");
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            writer.WriteStartTag("label");
            foreach (var a in this.LabelAttributes)
                writer.WriteAttribute(a.Key, a.Value);
            base.WriteHtml(writer);
            if (this.LabelText != null)
                writer.WriteEncodedText(" " + this.LabelText);
            writer.WriteEndTag();
        }
    }

    public sealed class SelectListItem
    {
        public SelectListItem(string text) : this(text, text)
        {
        }
        public SelectListItem(string text, string value, bool selected = false)
        {
            this.Text = text;
            this.Value = value;
            this.Selected = selected;
        }
        /// <summary>An item shown under the option group named <paramref name="group"/>.</summary>
        public SelectListItem(string text, string value, bool selected, string group) : this(text, value, selected)
        {
            this.Group = group;
        }

        public string Text { get; }
        public string Value { get; }
        public bool Selected { get; set; }
        public string Group { get; }
        /// <summary>Extra attributes written on the item's option element.</summary>
        public ElementAttributes Attributes { get; } = new ElementAttributes();
    }

    /// <summary>A drop-down list of items; posted back by its id.</summary>
    public class SelectList : AhInputBase
    {
        public SelectList(params SelectListItem[] items) : base("select")
        {
            this.Items.AddRange(items);
        }
        public SelectList(IEnumerable<SelectListItem> items) : this(items.ToArray())
        {
        }

        public List<SelectListItem> Items { get; } = new List<SelectListItem>();

        public string SelectedValue
        {
            get
            {
                // read while the page makes its controls, the list has the value posted for it already
                this.Page?.LoadPostDataEarly(this);
                return (this.Items.FirstOrDefault(i => i.Selected) ?? this.Items.FirstOrDefault())?.Value;
            }
            set
            {
                foreach (var i in this.Items)
                    i.Selected = i.Value == value;
            }
        }

        protected override string PostedValue => this.SelectedValue;
        protected override void LoadValue(string value)
        {
            if (value != null)
                this.SelectedValue = value;
        }

        /// <summary>Sets the selection from posted values (several are kept comma-separated).</summary>
        public void SetValues(string[] values)
        {
            if (values != null && values.Length > 0)
                this.SelectedValue = string.Join(",", values);
        }

        /// <summary>Posts the page back when the selection changes (the inputs are bound and the page made again).</summary>
        public bool AutoPostBack { get; set; }
        /// <summary>Run on the postback that a change of the selection made (with <see cref="AutoPostBack"/>).</summary>
        public Func<System.Threading.Tasks.Task> SelectedValueChangedAsync { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.AutoPostBack)
                this.Attributes["onchange"] = "return PrivobexWeb.postBack('" + this.ID + "');";
            var selected = this.SelectedValue;
            this.Controls.Clear();
            Element group = null;
            foreach (var i in this.Items)
            {
                var option = new Option(i.Text, i.Value, i.Value == selected);
                foreach (var a in i.Attributes)
                    option.Attributes[a.Key] = a.Value;
                if (i.Group == null)
                {
                    group = null;
                    this.Controls.Add(option);
                    continue;
                }
                // Consecutive items of one group share an optgroup element.
                if (group == null || group.Attributes["label"] != i.Group)
                {
                    group = new Element("optgroup");
                    group.Attributes["label"] = i.Group;
                    this.Controls.Add(group);
                }
                group.Controls.Add(option);
            }
            base.WriteHtml(writer);
        }
    }
}
