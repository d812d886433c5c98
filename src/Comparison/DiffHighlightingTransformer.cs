/*
 * Colors each AvalonEdit line from a precomputed list of per-line diff info, indexed by line
 * number as the editor renders. A line marked as changed gets a tinted background across its text.
 * Its differing character range is also drawn bold in a darker color. The list must line up
 * one-to-one with the document's lines.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace NcCodeEditor.Comparison;

internal sealed class DiffHighlightingTransformer : DocumentColorizingTransformer
{
    private readonly IReadOnlyList<DiffLineInfo> _lines;

    public DiffHighlightingTransformer(IReadOnlyList<DiffLineInfo> lines)
    {
        _lines = lines;
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        if (line.LineNumber > _lines.Count) return;
        var info = _lines[line.LineNumber - 1];
        if (info.Kind == DiffKind.Equal) return;

        // Missing rows get a transparent background, Unimportant rows pale yellow, and any other
        // non-equal kind pale red.
        var brush = info.Kind switch
        {
            DiffKind.Missing => Brushes.Transparent,
            DiffKind.Unimportant => new SolidColorBrush(Color.FromRgb(255, 245, 204)),
            _ => new SolidColorBrush(Color.FromRgb(255, 218, 218))
        };
        // Empty lines have no text to tint, so they are skipped.
        if (line.Length > 0)
            ChangeLinePart(line.Offset, line.Offset + line.Length, element => element.TextRunProperties.SetBackgroundBrush(brush));

        // Example: DiffStart 3 and DiffLength 10 on an 8-character line give end = min(8, 13) = 8,
        // so characters 3 to 7 are emphasized. A start at or past the line's length draws nothing.
        if (info.DiffLength <= 0 || info.DiffStart >= line.Length) return;
        int end = Math.Min(line.Length, info.DiffStart + info.DiffLength);
        ChangeLinePart(line.Offset + info.DiffStart, line.Offset + end, element =>
        {
            element.TextRunProperties.SetForegroundBrush(info.Kind == DiffKind.Unimportant
                ? new SolidColorBrush(Color.FromRgb(159, 108, 16))
                : new SolidColorBrush(Color.FromRgb(190, 32, 32)));
            element.TextRunProperties.SetTypeface(new Typeface(
                element.TextRunProperties.Typeface.FontFamily,
                element.TextRunProperties.Typeface.Style,
                FontWeights.Bold,
                element.TextRunProperties.Typeface.Stretch));
        });
    }
}
