// Replacement for the outside Privobex.Web library: a box of tags picked from a list (or typed
// when AllowTagCreation). The selected tags are posted back as one value, separated by commas.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Web.Controls
{
    public class TagTextBox : AhInputBase
    {
        private List<string> tags = new List<string>();

        public TagTextBox() : base("input")
        {
        }
        public TagTextBox(IEnumerable<string> tags, IEnumerable<string> selectedTags = null) : base("input")
        {
            this.Tags = tags;
            if (selectedTags != null)
                this.SelectedTags.AddRange(selectedTags);
        }

        /// <summary>The tags offered.</summary>
        public IEnumerable<string> Tags
        {
            get => this.tags;
            set => this.tags = value?.ToList() ?? new List<string>();
        }
        public List<string> SelectedTags { get; } = new List<string>();
        /// <summary>When false, only offered tags can be selected.</summary>
        public bool AllowTagCreation { get; set; }

        protected override string PostedValue => string.Join(",", this.SelectedTags);
        protected override void LoadValue(string value)
        {
            this.SelectedTags.Clear();
            foreach (var tag in (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0))
            {
                var known = this.tags.FirstOrDefault(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
                if (known != null || this.AllowTagCreation)
                    this.SelectedTags.Add(known ?? tag);
            }
        }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("type", "text");
            base.WriteAttributes(writer);
            writer.WriteAttribute("value", this.PostedValue);
            writer.WriteAttribute("data-tags", string.Join(",", this.tags));
            if (this.AllowTagCreation)
                writer.WriteAttribute("data-allow-create", "true");
        }
    }
}
