/*
 * Colours each line of NC text by running the token pattern over it. The named group that matched
 * picks the colour, and block numbers, G codes and M codes are also drawn semi-bold. An optional
 * predicate can skip lines by number. Update replaces the settings used on later colouring passes
 * but does not redraw anything itself.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using NcCodeEditor.Services;

namespace NcCodeEditor;

public sealed class NcHighlightingTransformer : DocumentColorizingTransformer
{
    /// <summary>
    /// Receives the 1-based line number; returning false leaves the line uncoloured.
    /// </summary>
    private readonly Func<int, bool>? _shouldColorizeLine;
    private EditorSettings _settings;

    public NcHighlightingTransformer(EditorSettings settings, Func<int, bool>? shouldColorizeLine = null)
    {
        _settings = settings;
        _shouldColorizeLine = shouldColorizeLine;
    }

    public void Update(EditorSettings settings)
    {
        _settings = settings;
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        if (_shouldColorizeLine is not null && !_shouldColorizeLine(line.LineNumber))
        {
            return;
        }

        var lineText = CurrentContext.Document.GetText(line);
        foreach (Match match in NcSyntaxDefinition.TokenRegex.Matches(lineText))
        {
            // When the block group matched, only its span is coloured; otherwise the whole match
            // is. The checks below run in order, and a match with none of the listed groups gets
            // the number colour.
            var group = match.Groups["block"].Success ? match.Groups["block"] : match;
            var color = match.Groups["block"].Success
                ? _settings.BlockNumberColor
                : match.Groups["comment"].Success
                    ? _settings.CommentColor
                    : match.Groups["gcode"].Success
                        ? _settings.GCodeColor
                        : match.Groups["mcode"].Success
                            ? _settings.MCodeColor
                            : match.Groups["axis"].Success
                                ? _settings.AxisColor
                                : _settings.NumberColor;
            // Group positions are relative to the line, so the line's document offset is added.
            ChangeLinePart(line.Offset + group.Index, line.Offset + group.Index + group.Length, element =>
            {
                // Colour strings from the settings are parsed by ColorConverter for each element,
                // so they must be in a form it accepts, such as "#RRGGBB".
                element.TextRunProperties.SetForegroundBrush(new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)));

                if (match.Groups["block"].Success || match.Groups["gcode"].Success || match.Groups["mcode"].Success)
                {
                    element.TextRunProperties.SetTypeface(new Typeface(
                        element.TextRunProperties.Typeface.FontFamily,
                        element.TextRunProperties.Typeface.Style,
                        FontWeights.SemiBold,
                        element.TextRunProperties.Typeface.Stretch));
                }
            });
        }
    }
}
