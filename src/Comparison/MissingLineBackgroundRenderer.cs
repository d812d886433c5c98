/*
 * Paints a tiled hatch on the editor background behind every visual line whose first document line
 * number the callback reports as missing. Consecutive missing lines are merged into a single
 * rectangle spanning the view's width, which is flushed whenever a non-missing line or the end of
 * the visible lines is reached.
 */
using ICSharpCode.AvalonEdit.Rendering;
using System.Windows;
using System.Windows.Media;

namespace NcCodeEditor.Comparison;

internal sealed class MissingLineBackgroundRenderer(Func<int, bool> isMissingLine) : IBackgroundRenderer
{
    private static readonly Brush HatchBrush = CreateHatchBrush();

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // Visual line positions cannot be read until layout has produced valid lines.
        if (!textView.VisualLinesValid)
        {
            return;
        }

        double? blockTop = null;
        var blockBottom = 0d;
        // Draws the pending run, if any, and clears it so the next run starts fresh.
        void DrawBlock()
        {
            if (blockTop is not { } top)
            {
                return;
            }

            drawingContext.DrawRectangle(
                HatchBrush,
                null,
                new Rect(0, top, textView.ActualWidth, Math.Max(0, blockBottom - top)));
            blockTop = null;
        }

        foreach (var visualLine in textView.VisualLines)
        {
            var logicalLine = visualLine.FirstDocumentLine.LineNumber;
            if (!isMissingLine(logicalLine))
            {
                DrawBlock();
                continue;
            }

            // VisualTop is measured from the document top, so the scroll offset is subtracted to
            // get view coordinates.
            var visualTop = visualLine.VisualTop - textView.ScrollOffset.Y;
            blockTop ??= visualTop;
            blockBottom = visualTop + visualLine.Height;
        }

        DrawBlock();
    }

    /// <summary>
    /// Builds a 14-unit tile with a light fill and diagonal strokes, then freezes it so the single
    /// static instance can be shared.
    /// </summary>
    private static Brush CreateHatchBrush()
    {
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(246, 247, 248)),
            null,
            new RectangleGeometry(new Rect(0, 0, 14, 14))));
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(205, 211, 216)), 0.8);
        drawing.Children.Add(new GeometryDrawing(
            null,
            pen,
            Geometry.Parse("M -3,14 L 14,-3 M 5,19 L 19,5")));
        var brush = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 14, 14),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 14, 14),
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None
        };
        brush.Freeze();
        return brush;
    }
}
