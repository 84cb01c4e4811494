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
        public Func<string, ValidationResults> ServerValidate { get; set; }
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
            else if (this.ServerValidate != null)
                result = this.ServerValidate(this.PostedValue) ?? result;
            else if (this is AhTextInput t && t.Type == ValidationType.Integer && !string.IsNullOrEmpty(t.Value) && AH.ParseInt(t.Value) == null)
                result = new ValidationResults(false, "An integer is required.");

            this.ValidationMessage = result.IsValid ? null : (result.Message ?? "The value is not valid.");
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

        protected override string PostedValue => this.Value;
        protected override void LoadValue(string value) => this.Value = value;

        protected virtual string InputType => this.Type == ValidationType.Integer ? "number" : "text";

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("type", this.InputType);
            base.WriteAttributes(writer);
            writer.WriteAttribute("value", this.Value);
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

        public bool Checked { get; set; }
        public string LabelText { get; set; }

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
            base.WriteHtml(writer);
            if (this.LabelText != null)
                writer.WriteEncodedText(" " + this.LabelText);
            writer.WriteEndTag();
        }
    }

    public sealed class SelectListItem
    {
        public SelectListItem(string text, string value, bool selected = false)
        {
            this.Text = text;
            this.Value = value;
            this.Selected = selected;
        }

        public string Text { get; }
        public string Value { get; }
        public bool Selected { get; set; }
    }

    /// <summary>A drop-down list of items; posted back by its id.</summary>
    public class SelectList : AhInputBase
    {
        public SelectList(params SelectListItem[] items) : base("select")
        {
            this.Items.AddRange(items);
        }

        public List<SelectListItem> Items { get; } = new List<SelectListItem>();

        public string SelectedValue
        {
            get => (this.Items.FirstOrDefault(i => i.Selected) ?? this.Items.FirstOrDefault())?.Value;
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

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var selected = this.SelectedValue;
            this.Controls.Clear();
            foreach (var i in this.Items)
                this.Controls.Add(new Option(i.Text, i.Value, i.Value == selected));
            base.WriteHtml(writer);
        }
    }
}
