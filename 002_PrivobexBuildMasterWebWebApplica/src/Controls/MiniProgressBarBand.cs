/*
 * Immutable color and width pair for one MiniProgressBar band. The constructors turn counts or
 * fractions into an integer percentage that must lie in 0..100.
 */
using System;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class MiniProgressBarBand
    {
        /// <summary>
        /// Integer division truncates: amount 1 of total 3 gives 33. A zero total gives 0 instead
        /// of dividing by zero. An amount above the total gives more than 100 and throws.
        /// </summary>
        public MiniProgressBarBand(int amount, int total, string color)
            : this(total == 0 ? 0 : ((amount * 100) / total), color)
        {
        }
        /// <summary>
        /// Takes a fraction: 0.256 becomes 25 after truncation. Values above 1.0 or below 0 throw.
        /// </summary>
        public MiniProgressBarBand(double percentage, string color)
            : this((int)(percentage * 100), color)
        {
        }
        public MiniProgressBarBand(int percentage, string color)
        {
            if (percentage < 0 || percentage > 100)
                throw new ArgumentOutOfRangeException("percentage");
            if (string.IsNullOrWhiteSpace(color))
                throw new ArgumentNullException("color");

            this.Percentage = percentage;
            this.Color = color.TrimStart('#');
        }

        public int Percentage { get; }
        public string Color { get; }
    }
}
