/*
 * Builds the narrow overview strip shown beside a side-by-side diff and turns diff results into
 * print highlights. A canvas gets one coloured marker per diff row for each side, a marker for
 * each editor's caret line, and a translucent box for the right editor's visible range. Clicking
 * or dragging on the strip scrolls the right editor. When the right editor's layout is not ready,
 * that scroll waits for it. The strip redraws when the canvas is resized and when the left editor
 * scrolls or relayouts. Its draw routine is stored in the returned border's Tag so the owner can
 * also trigger a redraw.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
using NcCodeEditor.Services;
using System.Windows.Threading;
using NcCodeEditor.Models;
using System.Text.Json;
using System.Linq;
using NcCodeEditor.Comparison;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Panel = System.Windows.Controls.Panel;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace NcCodeEditor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Matches a MSG("...") call whose text may contain doubled quotes, any parenthesised text, or
    /// everything from ;, * or // to the end of the line.
    /// </summary>
    private static readonly Regex ComparisonCommentRegex = new Regex(
        @"\bMSG\s*\(""(?:""""|[^""])*""\)|\([^)]*\)|(?:[;*]|//).*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ComparisonWhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Matches leading whitespace, an optional N, the digits and the whitespace after them, so "N10
    /// G1" matches "N10 ".
    /// </summary>
    private static readonly Regex ComparisonBlockNumberRegex = new Regex(
        @"^\s*(?:N\s*)?\d+\s*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a plus sign followed by a digit or by a dot and a digit, unless it comes right after
    /// a digit, dot or closing parenthesis: "X+1.5" matches, "1+2" does not.
    /// </summary>
    private static readonly Regex ComparisonPositiveSignRegex = new Regex(
        @"(?<![\d.)])\+(?=(?:\d|\.\d))",
        RegexOptions.Compiled);

    private static Border CreateDiffOverview(
        IReadOnlyList<DiffRow> rows,
        IReadOnlyList<DiffLineInfo> leftInfos,
        IReadOnlyList<DiffLineInfo> rightInfos,
        TextEditor leftEditor,
        TextEditor rightEditor)
    {
        var canvas = new Canvas
        {
            Background = new SolidColorBrush(Color.FromRgb(244, 246, 249)),
            Cursor = Cursors.Hand,
            ToolTip = "Klicken oder ziehen, um den sichtbaren Ausschnitt zu verschieben"
        };
        var viewport = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(30, 0, 137, 215)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(185, 0, 137, 215)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            IsHitTestVisible = false
        };
        // These two locals are shared by the draw, scroll and mouse handlers below through their
        // closures.
        bool dragging = false;
        double? pendingRightOffset = null;

        void draw()
        {
            // Clearing also removes the viewport box, which is re-added at the end of each pass.
            canvas.Children.Clear();
            if (canvas.ActualHeight <= 0)
            {
                return;
            }

            Brush modified = new SolidColorBrush(Color.FromRgb(202, 213, 219));
            Brush unimportant = new SolidColorBrush(Color.FromRgb(196, 155, 40));
            Brush added = new SolidColorBrush(Color.FromRgb(43, 166, 96));
            Brush removed = new SolidColorBrush(Color.FromRgb(218, 90, 70));
            Brush warning = new SolidColorBrush(Color.FromRgb(235, 185, 20));
            // The scale covers the longest of the row list and both documents, at least 1, so
            // there is no division by zero. A 500 px canvas with 250 lines gives 2 px per line.
            int maxLine = Math.Max(1, Math.Max(rows.Count, Math.Max(leftEditor.Document.LineCount, rightEditor.Document.LineCount)));
            double scale = canvas.ActualHeight / maxLine;

            static Brush colorFor(
                IReadOnlyList<DiffLineInfo> infos,
                int rowIndex,
                int lineNumber,
                Brush modified,
                Brush unimportant,
                Brush added,
                Brush removed,
                Brush warning)
            {
                // Rows past the end of the info list have no info and end up transparent.
                var info = rowIndex < infos.Count ? infos[rowIndex] : null;
                // Kinds without an explicit case get the warning colour only on the caret line of
                // a row that has info, and are otherwise transparent.
                return info?.Kind switch
                {
                    DiffKind.Unimportant => unimportant,
                    DiffKind.Missing => removed,
                    DiffKind.Changed => modified,
                    _ => info is not null && rowIndex + 1 == lineNumber ? warning : Brushes.Transparent
                };
            }

            void mark(int row, int maximum, Brush brush)
            {
                // Rows are 1-based, so row 1 starts at 0. The top is kept inside the canvas, and
                // the height is at least 1 px and never runs past the bottom edge.
                double top = Math.Min(Math.Max((row - 1) * scale, 0), canvas.ActualHeight - 1);
                double height = Math.Max(1, Math.Min(maximum * scale, canvas.ActualHeight - top));
                canvas.Children.Add(new Rectangle { Width = 10, Height = height, Fill = brush });
                Canvas.SetTop(canvas.Children[^1], top);
                Canvas.SetLeft(canvas.Children[^1], 0);
            }

            // Both sides draw at the same x, so the right pass paints over the left. Where a right
            // cell is transparent, the left colour stays visible.
            for (int i = 0; i < rows.Count; i++)
            {
                mark(i + 1, 1, colorFor(leftInfos, i, leftEditor.TextArea.Caret.Line, modified, unimportant, added, removed, warning));
            }
            for (int i = 0; i < rows.Count; i++)
            {
                mark(i + 1, 1, colorFor(rightInfos, i, rightEditor.TextArea.Caret.Line, modified, unimportant, added, removed, warning));
            }

            // The caret markers are one line tall, like the row markers, so they hide no marker below.
            mark(
                leftEditor.TextArea.Caret.Line,
                1,
                colorFor(leftInfos, leftEditor.TextArea.Caret.Line - 1, leftEditor.TextArea.Caret.Line, modified, unimportant, added, removed, warning));
            // The caret row is passed as a 0-based index while the caret line stays 1-based, so an
            // info without a special kind there shows the warning colour.
            mark(
                rightEditor.TextArea.Caret.Line,
                1,
                colorFor(rightInfos, rightEditor.TextArea.Caret.Line - 1, rightEditor.TextArea.Caret.Line, modified, unimportant, added, removed, warning));

            // The box height is the number of visible lines times the scale, at least 8 px. Its
            // top is the first visible line times the scale, clamped so the box stays inside the
            // canvas.
            double viewportHeight = Math.Max(8, rightEditor.TextArea.TextView.ActualHeight / rightEditor.TextArea.TextView.DefaultLineHeight * scale);
            double viewportTop = Math.Min(
                Math.Max((rightEditor.TextArea.TextView.ScrollOffset.Y / rightEditor.TextArea.TextView.DefaultLineHeight) * scale, 0),
                Math.Max(0, canvas.ActualHeight - viewportHeight));
            // At 14 px wide and shifted 2 px left, the box overhangs the 10 px markers on both
            // sides. Z-index 10 keeps it above them, and it does not take hit tests, so clicks
            // reach the canvas.
            viewport.Width = 14;
            viewport.Height = viewportHeight;
            canvas.Children.Add(viewport);
            Canvas.SetLeft(viewport, -2);
            Canvas.SetTop(viewport, viewportTop);
            Panel.SetZIndex(viewport, 10);
        }

        void moveRightTo(double y, bool immediate)
        {
            if (canvas.ActualHeight <= 0)
            {
                return;
            }
            double lineHeight = rightEditor.TextArea.TextView.DefaultLineHeight;
            double viewportLines = Math.Max(1, rightEditor.TextArea.TextView.ActualHeight / lineHeight);
            double contentHeight = Math.Max(canvas.ActualHeight - 1, 1);
            // The click's share of the strip height picks a line, and half a screen is subtracted
            // to centre it. With contentHeight 400, y 200, 1000 lines and 40 visible lines, the
            // target is 480.
            double target = Math.Min(Math.Max(y / contentHeight, 0), 1) * rightEditor.Document.LineCount - viewportLines / 2;
            // The target is clamped so the last page never scrolls past the document end.
            target = Math.Max(0, Math.Min(target, Math.Max(0, rightEditor.Document.LineCount - viewportLines)));
            // Targets within a hundredth of a line of the current offset are skipped, so repeated
            // mouse moves do not restart the scroll.
            if (Math.Abs(rightEditor.TextArea.TextView.ScrollOffset.Y / lineHeight - target) < 0.01)
            {
                return;
            }
            if (immediate)
            {
                rightEditor.ScrollToVerticalOffset(target * lineHeight);
            }
            else if (!rightEditor.TextArea.TextView.VisualLinesValid)
            {
                // The latest target waits for the layout; the handler is attached once however
                // often a drag lands here.
                pendingRightOffset = target * lineHeight;
                rightEditor.TextArea.TextView.VisualLinesChanged -= OnRightViewLayoutChanged;
                rightEditor.TextArea.TextView.VisualLinesChanged += OnRightViewLayoutChanged;
                // Invalidating forces a new layout, which raises VisualLinesChanged and lets the
                // pending offset be applied.
                rightEditor.InvalidateMeasure();
                rightEditor.InvalidateVisual();
            }
            else
            {
                ApplySmoothScrollWhenStable(rightEditor, target * lineHeight, suppressHighlightDuringAnimation: true);
            }
        }

        void OnRightViewLayoutChanged(object? sender, EventArgs e)
        {
            // Layout events can arrive before the lines are valid. The handler stays attached
            // until they are, then detaches itself and applies the latest pending offset.
            if (!rightEditor.TextArea.TextView.VisualLinesValid)
            {
                return;
            }
            rightEditor.TextArea.TextView.VisualLinesChanged -= OnRightViewLayoutChanged;
            ApplySmoothScrollWhenStable(rightEditor, pendingRightOffset, suppressHighlightDuringAnimation: true);
        }

        canvas.SizeChanged += (_, _) => draw();
        leftEditor.TextArea.TextView.ScrollOffsetChanged += (_, _) => draw();
        leftEditor.TextArea.TextView.VisualLinesChanged += (_, _) => draw();
        // Capturing the mouse keeps move events coming while the pointer is dragged outside the
        // strip.
        canvas.MouseLeftButtonDown += (_, e) =>
        {
            dragging = true;
            canvas.CaptureMouse();
            moveRightTo(e.GetPosition(canvas).Y, immediate: false);
        };
        canvas.MouseMove += (_, e) =>
        {
            if (dragging)
            {
                moveRightTo(e.GetPosition(canvas).Y, immediate: false);
            }
        };
        canvas.MouseLeftButtonUp += (_, _) =>
        {
            dragging = false;
            canvas.ReleaseMouseCapture();
        };
        // A lost capture, for example from another window taking focus, ends the drag as a button
        // release would.
        canvas.LostMouseCapture += (_, _) => dragging = false;

        var overview = new Border
        {
            Margin = new Thickness(0, 0, 5, 0),
            CornerRadius = new CornerRadius(4),
            BorderBrush = new SolidColorBrush(Color.FromRgb(213, 224, 230)),
            BorderThickness = new Thickness(1),
            Child = canvas,
            Tag = (Action)draw
        };
        return overview;
    }

    internal static IReadOnlyDictionary<int, PrintLineHighlight> CreatePrintHighlights(IReadOnlyList<DiffLineInfo> infos)
    {
        // Keys are 1-based line numbers, and lines whose kind is the enum default are left out.
        // Infos [default, Changed, Unimportant] give {2: Difference, 3: Unimportant}. Indexes are
        // unique, so ToDictionary never sees a duplicate key.
        return infos
            .Select((info, index) => (Info: info, LineNumber: index + 1))
            .Where(item => item.Info.Kind != default(DiffKind))
            .ToDictionary(
                item => item.LineNumber,
                item => item.Info.Kind == DiffKind.Unimportant
                    ? PrintLineHighlight.Unimportant
                    : PrintLineHighlight.Difference);
    }

}
