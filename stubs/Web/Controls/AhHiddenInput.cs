// Replacement for the outside Privobex.Web library: a hidden form input, posted back by its id.
namespace Privobex.Web.Controls
{
    public class AhHiddenInput : AhInputBase
    {
        public AhHiddenInput() : base("input")
        {
        }
        public AhHiddenInput(string id) : base("input")
        {
            this.ID = id;
        }

        public string Value { get; set; }

        protected override string PostedValue => this.Value;
        protected override void LoadValue(string value) => this.Value = value;

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("type", "hidden");
            base.WriteAttributes(writer);
            writer.WriteAttribute("value", this.Value);
        }
    }
}
