// Replacement for the outside Privobex.Web library: a drop-down list that may take several
// values (AllowMultiple) and may get its options from GetOptions. Here it is a plain list: the
// options are asked for once, when GetOptions is set. Posted back by its id.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public class Select2 : Select, IPostBackDataHandler
    {
        private Func<string, HttpContext, Task<IEnumerable<Option>>> getOptions;

        public Select2(params object[] options) : base(options)
        {
        }

        public bool AllowMultiple { get; set; }
        public string Placeholder { get; set; }

        /// <summary>Supplies the options (given the current value and the request).</summary>
        public Func<string, HttpContext, Task<IEnumerable<Option>>> GetOptions
        {
            get => this.getOptions;
            set
            {
                this.getOptions = value;
                if (value != null)
                {
                    var selected = this.Options.FirstOrDefault(o => o.Selected)?.Value;
                    var options = value(selected, HttpContext.Current).GetAwaiter().GetResult() ?? Enumerable.Empty<Option>();
                    this.Items.Add(options);
                }
            }
        }

        /// <summary>The values of the selected options.</summary>
        public IEnumerable<string> SelectedValues
        {
            get => this.Options.Where(o => o.Selected).Select(o => o.Value).ToList();
            set
            {
                var values = new HashSet<string>(value ?? Enumerable.Empty<string>());
                foreach (var o in this.Options)
                    o.Selected = values.Contains(o.Value);
            }
        }

        void IPostBackDataHandler.LoadPostData(NameValueCollection form)
        {
            var values = form.GetValues(this.ID);
            if (values == null)
                return;
            if (this.AllowMultiple)
                this.SelectedValues = values;
            else
                this.SelectedValue = values.FirstOrDefault();
        }

        ValidationResults IPostBackDataHandler.Validate() => new ValidationResults(true);

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            base.WriteAttributes(writer);
            if (this.AllowMultiple)
                writer.WriteAttribute("multiple", "multiple");
            writer.WriteAttribute("data-placeholder", this.Placeholder);
        }
    }
}
