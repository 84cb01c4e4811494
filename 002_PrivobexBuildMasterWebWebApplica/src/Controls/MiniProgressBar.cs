/*
 * Renders a compact progress bar: a text caption above a strip of colored bands, one band per
 * entry in Bands, each as wide as its percentage. Callers fill Bands and set Content after
 * construction. Both are read only when InitializeAsync builds the child markup, so changes made
 * after that are not reflected in the divs it created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    [CodeDefinedControl]
    internal sealed class MiniProgressBar : Div
    {
        public MiniProgressBar(params object[] content)
        {
            this.Class = "mini-progress-bar-container";

            this.Bands = new List<MiniProgressBarBand>(16);
            this.Content = content;
        }

        public IList<MiniProgressBarBand> Bands { get; }
        public object Content { get; set; }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // A null Content becomes an empty caption div. Each band div holds only a newline. Its
            // style puts a '#' before the color, which is why MiniProgressBarBand strips any
            // leading '#'.
            this.Controls.Add(new Div(this.Content ?? string.Empty)
            {
                Class = "text"
            },
            new Div(
                this.Bands.Select(b => new Div(Environment.NewLine)
                {
                    Class = "band",
                    Style = string.Format("background-color: #{0}; width: {1}%;", b.Color, b.Percentage)
                })
            )
            {
                Class = "mini-progress-bar"
            });
        }
    }
}
