using System.Collections.Generic;
using System.Text;

namespace Privobex.BuildMaster.Util.Files
{
    /// <summary>
    /// Compares two texts line by line (longest common subsequence of lines).
    /// </summary>
    public static class Diff
    {
        /// <summary>
        /// The runs of lines of both texts in order: unchanged lines, lines only the old text has
        /// (<see cref="TextDifferenceType.Delete"/>) and lines only the new text has
        /// (<see cref="TextDifferenceType.Insert"/>); the deleted lines of a change come before the inserted ones.
        /// </summary>
        public static IEnumerable<TextDifference> FindDifferences(string oldText, string newText)
        {
            var a = SplitLines(oldText);
            var b = SplitLines(newText);

            // lcs[i, j]: length of the longest common subsequence of a[i..] and b[j..]
            var lcs = new int[a.Count + 1, b.Count + 1];
            for (int i = a.Count - 1; i >= 0; i--)
            {
                for (int j = b.Count - 1; j >= 0; j--)
                    lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : System.Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            }

            var results = new List<TextDifference>();
            var current = new StringBuilder();
            var currentType = TextDifferenceType.Unchanged;

            void Add(TextDifferenceType type, string line)
            {
                if (type != currentType && current.Length > 0)
                {
                    results.Add(new TextDifference(currentType, current.ToString()));
                    current.Clear();
                }
                currentType = type;
                current.Append(line);
            }

            int x = 0, y = 0;
            while (x < a.Count || y < b.Count)
            {
                if (x < a.Count && y < b.Count && a[x] == b[y])
                {
                    Add(TextDifferenceType.Unchanged, a[x]);
                    x++;
                    y++;
                }
                else if (y >= b.Count || (x < a.Count && lcs[x + 1, y] >= lcs[x, y + 1]))
                {
                    Add(TextDifferenceType.Delete, a[x]);
                    x++;
                }
                else
                {
                    Add(TextDifferenceType.Insert, b[y]);
                    y++;
                }
            }

            if (current.Length > 0)
                results.Add(new TextDifference(currentType, current.ToString()));

            return results;
        }

        private static List<string> SplitLines(string text)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text))
                return lines;

            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    lines.Add(text.Substring(start, i - start + 1));
                    start = i + 1;
                }
            }
            if (start < text.Length)
                lines.Add(text.Substring(start));
            return lines;
        }
    }
}
