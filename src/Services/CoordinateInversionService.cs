using System.Globalization;
using System.Text.RegularExpressions;

namespace NcCodeEditor.Services;

internal static class CoordinateInversionService
{
    /// <summary>
    /// An X, Y or Z address that is not part of a longer word, with its optional sign and value.
    /// </summary>
    private static readonly Regex CoordinateRegex = new(
        @"(?<![A-Za-z_])(?<axis>[XYZ])(?<sign>[+-]?)(?<value>\d+(?:\.\d*)?|\.\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Flips the sign of every value after one of the chosen axes (X10 → X-10, X-2.5 → X2.5,
    /// X+3 → X-3). Values in comments and zero values stay as they are; ChangedValues counts the
    /// values that changed.
    /// </summary>
    public static (string Text, int ChangedValues) Invert(string text, IReadOnlySet<char> axes)
    {
        var changed = 0;
        var result = Regex.Replace(text, @"[^\r\n]+", line => CoordinateRegex.Replace(line.Value, match =>
        {
            if (!axes.Contains(char.ToUpperInvariant(match.Groups["axis"].Value[0]))
                || NcCodeTextRules.IsInsideComment(line.Value, match.Index)
                || double.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture) == 0)
            {
                return match.Value;
            }

            changed++;
            var sign = match.Groups["sign"].Value == "-" ? string.Empty : "-";
            return match.Groups["axis"].Value + sign + match.Groups["value"].Value;
        }));
        return (result, changed);
    }
}
