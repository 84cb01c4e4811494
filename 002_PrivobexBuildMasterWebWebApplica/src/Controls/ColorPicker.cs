/*
 * A text input for an HTML hex color that runs a client-side color picker on itself once its
 * markup is written.
 */
using System.Collections.Generic;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ColorPicker : AhTextInput
    {
        /// <summary>
        /// An id is required because the script in WriteHtml selects the input by its id.
        /// </summary>
        public ColorPicker()
        {
            this.IsIdRequired = true;
            // The group of 3 hex digits repeats once or twice, so #fff and #1A2b3C fit the
            // pattern.
            this.Pattern = @"#([0-9A-Fa-f]{3}){1,2}";
            this.ValueValidationMessage = "Value is not a valid HTML hex color.";
        }

        public string Color
        {
            get
            {
                // Blank or whitespace-only input reads as null rather than empty, and surrounding
                // spaces are trimmed both ways.
                if (string.IsNullOrWhiteSpace(this.Value))
                    return null;

                return this.Value.Trim();
            }
            set
            {
                this.Value = value?.Trim();
            }
        }

        protected override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
        {
            base.WriteHtml(writer);

            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$('#" + ID + "').ColorPicker();");
            writer.Write("</script>");
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return this.GetSideBySideJavaScriptResource();
        }
    }
}
