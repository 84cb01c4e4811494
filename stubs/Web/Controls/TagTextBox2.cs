// Replacement for the outside Privobex.Web library: a box of tags chosen from a list (here a
// plain multiple-choice list; with AllowTagCreation, a text box beside it takes new tags,
// separated by commas). Posted back by its id.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public class TagTextBox2 : Element, IPostBackDataHandler
    {
        public TagTextBox2(IEnumerable<string> tags, IEnumerable<string> selectedTags = null) : base("span")
        {
            this.Tags = (tags ?? Enumerable.Empty<string>()).ToList();
            this.SelectedTags = (selectedTags ?? Enumerable.Empty<string>()).ToList();
            this.Classes.Add("tag-text-box");
        }

        /// <summary>The tags that may be chosen.</summary>
        public List<string> Tags { get; }
        /// <summary>The chosen tags.</summary>
        public List<string> SelectedTags { get; private set; }
        public bool AllowTagCreation { get; set; }
        public string Placeholder { get; set; }

        void IPostBackDataHandler.LoadPostData(NameValueCollection form)
        {
            if (form[this.ID + "$posted"] == null)
                return;

            var chosen = (form.GetValues(this.ID) ?? new string[0]).ToList();
            if (this.AllowTagCreation)
            {
                chosen.AddRange((form[this.ID + "$new"] ?? string.Empty)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim())
                    .Where(t => t.Length > 0));
            }
            this.SelectedTags = chosen.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        ValidationResults IPostBackDataHandler.Validate() => new ValidationResults(true);

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            var id = this.ID;
            this.Controls.Clear();

            var select = new Element("select");
            select.Attributes["name"] = id;
            select.Attributes["multiple"] = "multiple";
            select.Attributes["id"] = id + "$list";
            foreach (var tag in this.Tags.Union(this.SelectedTags, StringComparer.OrdinalIgnoreCase))
                select.Controls.Add(new Option(tag, tag, this.SelectedTags.Contains(tag, StringComparer.OrdinalIgnoreCase)));
            this.Controls.Add(select);

            if (this.AllowTagCreation)
            {
                var input = new Element("input");
                input.Attributes["type"] = "text";
                input.Attributes["name"] = id + "$new";
                input.Attributes["placeholder"] = this.Placeholder;
                this.Controls.Add(input);
            }

            var marker = new Element("input");
            marker.Attributes["type"] = "hidden";
            marker.Attributes["name"] = id + "$posted";
            marker.Attributes["value"] = "1";
            this.Controls.Add(marker);

            base.WriteHtml(writer);
        }
    }
}
