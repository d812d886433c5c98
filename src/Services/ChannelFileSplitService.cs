/*
 * Splits multi-channel NC text into sections at lines that begin with configured separator words,
 * and joins sections back. ParseSeparators turns a list split on semicolons or line breaks into
 * distinct tokens. TrySplit needs at least two tokens and two to four matching lines; otherwise it
 * returns false with an empty channel list.
 */
using System.Text.RegularExpressions;

namespace NcCodeEditor.Services;

internal sealed record SplitChannel(string Separator, string Text);

internal static class ChannelFileSplitService
{
    /// <summary>
    /// For example "T1; t1 ;\nT2" gives ["T1", "T2"], with the first spelling kept for
    /// case-insensitive duplicates.
    /// </summary>
    public static IReadOnlyList<string> ParseSeparators(string? value) => (value ?? string.Empty)
        .Split([';', '\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public static bool TrySplit(string text, string? configuredSeparators, out IReadOnlyList<SplitChannel> channels)
    {
        channels = Array.Empty<SplitChannel>();
        var separators = ParseSeparators(configuredSeparators);
        if (separators.Count < 2)
        {
            return false;
        }

        var lines = Regex.Split(text, @"\r\n|\n|\r");
        var starts = new List<(int LineIndex, string Separator)>();
        for (var index = 0; index < lines.Length; index++)
        {
            var trimmed = lines[index].TrimStart();
            // After leading whitespace a line must equal a separator or start with it followed by
            // whitespace, so "CH1X" does not match "CH1"; the first separator in list order wins.
            var separator = separators.FirstOrDefault(candidate => trimmed.Equals(candidate, StringComparison.OrdinalIgnoreCase)
                || (trimmed.StartsWith(candidate, StringComparison.OrdinalIgnoreCase)
                    && trimmed.Length > candidate.Length
                    && char.IsWhiteSpace(trimmed[candidate.Length])));
            if (separator != null)
            {
                starts.Add((index, separator));
            }
        }

        if (starts.Count is < 2 or > 4)
        {
            return false;
        }

        var result = new List<SplitChannel>(starts.Count);
        for (var index = 0; index < starts.Count; index++)
        {
            // Lines before the first separator go into the first channel, so no text is dropped;
            // each later channel runs from its separator line to the line before the next.
            var start = index == 0 ? 0 : starts[index].LineIndex;
            var end = index + 1 < starts.Count ? starts[index + 1].LineIndex : lines.Length;
            // Original line endings are replaced by Environment.NewLine.
            result.Add(new SplitChannel(starts[index].Separator, string.Join(Environment.NewLine, lines[start..end])));
        }

        channels = result;
        return true;
    }

    /// <summary>
    /// Trailing line breaks are trimmed from each section before joining, so exactly one line break
    /// separates sections.
    /// </summary>
    public static string Join(IEnumerable<string> channelTexts) => string.Join(
        Environment.NewLine,
        channelTexts.Select(text => text.TrimEnd('\r', '\n')));
}
