// Replacement for the outside Privobex.Web library: a CSS length (pixels or a percentage).
using System.Globalization;

namespace Privobex.Web.Controls
{
    public readonly struct CssUnit
    {
        private readonly double value;
        private readonly string unit;

        private CssUnit(double value, string unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public static CssUnit Pixel(int value) => new CssUnit(value, "px");
        public static CssUnit Percentage(double value) => new CssUnit(value, "%");

        public static implicit operator CssUnit(int pixels) => Pixel(pixels);

        public override string ToString() => this.value.ToString(CultureInfo.InvariantCulture) + (this.unit ?? "px");
    }
}
