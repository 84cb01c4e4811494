// Replacement for the outside Privobex.Web library: the user/group name box. The names are typed
// into a text input (several separated by commas when AllowMultiple) and posted back by its id.
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls;

namespace Privobex.Web
{
    public class PrincipalPicker : AhInputBase
    {
        public PrincipalPicker() : base("input")
        {
        }

        public PrincipalPickerFilter PrincipalTypeFilter { get; set; }
        public bool AllowMultiple { get; set; }
        /// <summary>The user directory the names come from (the active one when null).</summary>
        public int? DirectoryId { get; set; }

        /// <summary>The name (the first one when several are selected).</summary>
        public string SelectedPrincipal
        {
            get => this.SelectedPrincipals.FirstOrDefault();
            set => this.Text = value;
        }

        /// <summary>The names, without blanks.</summary>
        public IEnumerable<string> SelectedPrincipals
        {
            get
            {
                var names = (this.Text ?? string.Empty).Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).Where(n => n.Length > 0);
                return this.AllowMultiple ? names.ToList() : names.Take(1).ToList();
            }
            set => this.Text = value == null ? null : string.Join(",", value);
        }

        private string Text { get; set; }

        protected override string PostedValue => this.Text;
        protected override void LoadValue(string value) => this.Text = value;

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("type", "text");
            base.WriteAttributes(writer);
            writer.WriteAttribute("value", this.Text);
            writer.WriteAttribute("data-principal-filter", this.PrincipalTypeFilter.ToString().ToLowerInvariant());
            if (this.AllowMultiple)
                writer.WriteAttribute("data-multiple", "true");
        }
    }
}
