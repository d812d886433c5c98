/*
 * Finds and flips arc directions in NC program text: G2/G02 and G3/G03 swap with each other and
 * Heidenhain-style DR+/DR- signs invert, skipping matches inside comments. FindCandidates and
 * SwapSelected number lines the same way through LineRegex, so line numbers from one can be passed
 * to the other. Swap chains them to flip every line with at least one match. Line endings are kept
 * as found.
 */
using System.Text.RegularExpressions;

namespace NcCodeEditor.Services;

internal sealed class ArcDirectionSwapCandidate
{
    public int LineNumber { get; init; }

    public string OriginalText { get; init; } = string.Empty;

    public string ResultText { get; init; } = string.Empty;

    public bool IsSelected { get; set; } = true;
}

internal static class ArcDirectionSwapService
{
    /// <summary>
    /// The word boundaries keep G20 or G21 from matching, and the zero group is written back so G02
    /// becomes G03, not G3.
    /// </summary>
    private static readonly Regex ArcCodeRegex = new(@"\b(?<letter>G)(?<zero>0?)(?<code>[23])\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HeidenhainDirectionRegex = new(@"\b(?<command>DR)(?<sign>[+-])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Each match is one line plus its terminator; at the end of the text $ also gives a
    /// zero-length match, which callers skip so it is not counted as a line.
    /// </summary>
    private static readonly Regex LineRegex = new(@"[^\r\n]*(?:\r\n|\n|\r|$)", RegexOptions.Compiled);

    public static IReadOnlyList<ArcDirectionSwapCandidate> FindCandidates(string text)
    {
        var candidates = new List<ArcDirectionSwapCandidate>();
        var lineNumber = 0;
        foreach (Match match in LineRegex.Matches(text))
        {
            if (match.Length == 0)
            {
                continue;
            }

            lineNumber += 1;
            var original = TrimLineEnding(match.Value);
            var swapped = SwapLine(original, out var count);
            if (count > 0)
            {
                candidates.Add(new ArcDirectionSwapCandidate { LineNumber = lineNumber, OriginalText = original, ResultText = swapped });
            }
        }

        return candidates;
    }

    public static (string Text, int Count) SwapSelected(string text, IEnumerable<int> selectedLineNumbers)
    {
        // A repeated line number is swapped only once.
        var selected = selectedLineNumbers.ToHashSet();
        var count = 0;
        var lineNumber = 0;
        var result = LineRegex.Replace(text, match =>
        {
            if (match.Length == 0)
            {
                return match.Value;
            }

            lineNumber += 1;
            if (!selected.Contains(lineNumber))
            {
                return match.Value;
            }

            // For example "G2 X1\r\n" gives ending 2, line "G2 X1" and result "G3 X1\r\n".
            var ending = GetLineEndingLength(match.Value);
            var line = ending > 0 ? match.Value[..^ending] : match.Value;
            var trailing = ending > 0 ? match.Value[^ending..] : string.Empty;
            var swapped = SwapLine(line, out var lineCount);
            count += lineCount;
            return swapped + trailing;
        });
        return (result, count);
    }

    public static (string Text, int Count) Swap(string text)
    {
        var candidates = FindCandidates(text);
        return SwapSelected(text, candidates.Select(candidate => candidate.LineNumber));
    }

    private static string SwapLine(string line, out int count)
    {
        var replacements = 0;
        var result = ArcCodeRegex.Replace(line, match =>
        {
            // A match that NcCodeTextRules.IsInsideComment places in a comment is returned
            // unchanged and not counted.
            if (NcCodeTextRules.IsInsideComment(line, match.Index))
            {
                return match.Value;
            }

            replacements++;
            var code = match.Groups["code"].Value == "2" ? "3" : "2";
            return $"{match.Groups["letter"].Value}{match.Groups["zero"].Value}{code}";
        });
        // Comments are checked against the line after the G swap.
        result = HeidenhainDirectionRegex.Replace(result, match =>
        {
            if (NcCodeTextRules.IsInsideComment(result, match.Index))
            {
                return match.Value;
            }

            replacements++;
            var sign = match.Groups["sign"].Value == "+" ? "-" : "+";
            return $"{match.Groups["command"].Value}{sign}";
        });
        // Both kinds add up, so a line holding G2 and DR+ counts 2.
        count = replacements;
        return result;
    }

    private static string TrimLineEnding(string value) => value.TrimEnd('\r', '\n');

    private static int GetLineEndingLength(string value)
    {
        if (value.EndsWith("\r\n", StringComparison.Ordinal))
        {
            return 2;
        }

        return value.EndsWith('\r') || value.EndsWith('\n') ? 1 : 0;
    }
}
