/*
 * Gives yellow background to the text of every line whose number is in the given set; empty lines
 * are skipped because they have no characters to recolor.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using System.Windows.Media;

namespace NcCodeEditor.Comparison;

internal sealed class SyncLineHighlightingTransformer(IReadOnlySet<int> synchronizedLines)
    : DocumentColorizingTransformer
{
    private static readonly Brush Highlight = new SolidColorBrush(Color.FromRgb(255, 239, 153));

    protected override void ColorizeLine(DocumentLine line)
    {
        if (!synchronizedLines.Contains(line.LineNumber) || line.Length == 0)
        {
            return;
        }

        ChangeLinePart(
            line.Offset,
            line.Offset + line.Length,
            static element => element.TextRunProperties.SetBackgroundBrush(Highlight));
    }
}
