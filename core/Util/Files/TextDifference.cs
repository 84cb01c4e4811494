namespace Privobex.BuildMaster.Util.Files
{
    /// <summary>A run of lines that two texts share, or that only one of them has.</summary>
    public sealed class TextDifference
    {
        public TextDifference(TextDifferenceType differenceType, string text)
        {
            this.DifferenceType = differenceType;
            this.Text = text;
        }

        public TextDifferenceType DifferenceType { get; }
        /// <summary>The lines, with their line endings.</summary>
        public string Text { get; }
    }
}
