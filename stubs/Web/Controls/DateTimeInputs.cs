// Replacement for the outside Privobex.Web library: a date box and a time-of-day box (the browser's
// own date and time inputs), posted back by id like the other inputs.
using System;
using System.Globalization;

namespace Privobex.Web.Controls
{
    public class AhDateInput : AhInputBase
    {
        public AhDateInput() : base("input")
        {
        }

        /// <summary>The date (its time of day is not kept); null when empty or not a date.</summary>
        public DateTime? Value { get; set; }

        protected override string PostedValue => this.Value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        protected override void LoadValue(string value)
        {
            this.Value = DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : (DateTime?)null;
        }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("type", "date");
            base.WriteAttributes(writer);
            writer.WriteAttribute("value", this.PostedValue);
        }
    }

    public class TimePicker : AhInputBase
    {
        public TimePicker() : base("input")
        {
        }

        /// <summary>The time of day.</summary>
        public TimeSpan TimeFromMidnight { get; set; }

        protected override string PostedValue => new DateTime(1, 1, 1).Add(this.TimeFromMidnight).ToString("HH:mm", CultureInfo.InvariantCulture);
        protected override void LoadValue(string value)
        {
            if (TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var t) && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1))
                this.TimeFromMidnight = t;
        }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("type", "time");
            base.WriteAttributes(writer);
            writer.WriteAttribute("value", this.PostedValue);
        }
    }
}
