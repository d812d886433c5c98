/*
 * Builds the side-by-side comparison view in WPF on top of AvalonEdit. Line lists become read-only
 * editors whose line N matches entry N-1 of a diff info list, and that list drives both coloring
 * and the missing-line background. Per-row diff kinds are grouped into contiguous changed blocks,
 * and each block gets a pair of merge arrows on a canvas placed between the editors. A
 * selection-based arrow can replace those arrows, and its callback receives only the direction.
 * Panels add headers with open and save buttons and accept file drops, and scroll offsets are
 * mirrored across editors through a coalesced dispatcher callback that can be switched off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using NcCodeEditor.Comparison;
using NcCodeEditor.Models;
using NcCodeEditor.Services;
using Microsoft.Win32;

namespace NcCodeEditor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Joins the lines into a read-only editor and replaces each null entry with a single space, so
    /// every element still makes its own line. The NC highlighter gets a predicate that is true
    /// only for 1-based line numbers within infoList whose entry is Equal; numbers past the list's
    /// end give false. The diff transformer is added after it and reads the same list.
    /// </summary>
    private TextEditor CreateComparisonEditor(IEnumerable<string> lines, List<DiffLineInfo> infoList, Func<int, bool> isMissingLine)
    {
        var editor = new TextEditor
        {
            FontFamily = new FontFamily(_settings.FontFamily),
            FontSize = _settings.FontSize,
            ShowLineNumbers = true,
            IsReadOnly = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = string.Join(Environment.NewLine, lines.Select(line => line ?? " "))
        };

        editor.Options.ShowColumnRuler = false;
        editor.TextArea.TextView.LineTransformers.Add(new NcHighlightingTransformer(_settings, lineNumber =>
            lineNumber <= infoList.Count && infoList[lineNumber - 1].Kind == DiffKind.Equal));
        editor.TextArea.TextView.LineTransformers.Add(new DiffHighlightingTransformer(infoList));
        editor.TextArea.TextView.BackgroundRenderers.Add(new MissingLineBackgroundRenderer(isMissingLine));
        return editor;
    }

    /// <summary>
    /// Uses seconds with two decimals from one second upward, and whole milliseconds below that
    /// with a floor of 1. For example, 0.4 ms reads "1 ms" and 250.6 ms reads "251 ms".
    /// </summary>
    private static string FormatComparisonTime(TimeSpan elapsed)
    {
        return elapsed.TotalSeconds >= 1
            ? $"{elapsed.TotalSeconds:0.00} s"
            : $"{Math.Max(1, elapsed.TotalMilliseconds):0} ms";
    }

    /// <summary>
    /// Assigning Text resets the view, so both scroll offsets are captured first and restored
    /// afterwards, which keeps the user's place when the comparison is refreshed. Null lines become
    /// a space, as in CreateComparisonEditor.
    /// </summary>
    private static void UpdateComparisonEditorText(TextEditor editor, IEnumerable<string> lines)
    {
        var verticalOffset = editor.VerticalOffset;
        var horizontalOffset = editor.HorizontalOffset;
        editor.Text = string.Join(Environment.NewLine, lines.Select(line => line ?? " "));
        editor.ScrollToVerticalOffset(verticalOffset);
        editor.ScrollToHorizontalOffset(horizontalOffset);
    }

    /// <summary>
    /// Returns true only if the write and every later step succeed. An exception from the write,
    /// the monitor call, the dialog or AddRecentFile is caught, shown in an error box and reported
    /// as false. The monitor is told to accept the current file state right after the write, before
    /// any dialog opens.
    /// </summary>
    private bool SaveComparisonSide(string filePath, IEnumerable<string> lines, bool showConfirmation = true, ExternalFileMonitor? monitor = null)
    {
        try
        {
            NcFileService.WriteLines(filePath, lines);
            monitor?.AcknowledgeCurrentState();
            if (showConfirmation)
            {
                MessageBox.Show(this, $"{Path.GetFileName(filePath)} wurde gespeichert.",
                    "Vergleich übernehmen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            AddRecentFile(filePath);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Datei konnte nicht gespeichert werden", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Rebuilds all block arrows from scratch on each call. rows, leftInfos and rightInfos are
    /// indexed together, so both info lists need at least rows.Count entries, and row i is placed
    /// as line i+1 of positionEditor at its default line height. The merge callback receives the
    /// first and last row of a block and true for left-to-right.
    /// </summary>
    private static void RenderMergeButtons(
        Canvas canvas,
        IReadOnlyList<DiffRow> rows,
        IReadOnlyList<DiffLineInfo> leftInfos,
        IReadOnlyList<DiffLineInfo> rightInfos,
        TextEditor positionEditor,
        Action<int, int, bool> merge)
    {
        canvas.Children.Clear();
        // An unmeasured canvas or an empty diff leaves the canvas cleared.
        if (canvas.ActualHeight <= 0 || rows.Count == 0)
        {
            return;
        }

        var lineHeight = positionEditor.TextArea.TextView.DefaultLineHeight;
        var origin = positionEditor.TranslatePoint(new Point(0, 0), canvas).Y;
        for (var index = 0; index < rows.Count; index++)
        {
            if (leftInfos[index].Kind == DiffKind.Equal && rightInfos[index].Kind == DiffKind.Equal)
            {
                continue;
            }

            // Extends the block while the next row differs on either side. The outer loop then
            // resumes after blockEnd, so each contiguous changed run yields exactly one arrow
            // pair.
            var blockStart = index;
            while (index + 1 < rows.Count &&
                   (leftInfos[index + 1].Kind != DiffKind.Equal ||
                    rightInfos[index + 1].Kind != DiffKind.Equal))
            {
                index++;
            }
            var blockEnd = index;

            // Gives the top of the block's first line in canvas coordinates. With origin 0, a line
            // height of 16, blockStart 5 and a vertical offset of 32, the top is 80 - 32 = 48.
            var verticalCenter = origin + blockStart * lineHeight - positionEditor.VerticalOffset;
            // Skips blocks whose arrows would sit more than 12 px above the editor or would not
            // fit in the 22 px arrow height above the canvas bottom.
            if (verticalCenter <= origin - 12 || verticalCenter >= canvas.ActualHeight - 22)
            {
                continue;
            }

            var visibleBlockBottom = origin + (blockEnd + 1) * lineHeight - positionEditor.VerticalOffset;
            AddMergeRangeBrackets(canvas, verticalCenter, visibleBlockBottom, showLeft: true, showRight: true);

            var rightArrow = CreateMergeArrow(true, "Änderung von links nach rechts übernehmen");
            var leftArrow = CreateMergeArrow(false, "Änderung von rechts nach links übernehmen");
            // blockStart and blockEnd are declared inside the loop, so each handler keeps its own
            // block range. Marking the event handled stops the click from reaching elements
            // beneath the arrow.
            rightArrow.MouseLeftButtonDown += (_, e) => { e.Handled = true; merge(blockStart, blockEnd, true); };
            leftArrow.MouseLeftButtonDown += (_, e) => { e.Handled = true; merge(blockStart, blockEnd, false); };

            // The right-pointing arrow sits at x 2 and the left-pointing one at x 30, both level
            // with the block's first line.
            Canvas.SetLeft(rightArrow, 2);
            Canvas.SetLeft(leftArrow, 30);
            Canvas.SetTop(rightArrow, verticalCenter);
            Canvas.SetTop(leftArrow, verticalCenter);
            canvas.Children.Add(rightArrow);
            canvas.Children.Add(leftArrow);
        }
    }

    /// <summary>
    /// Wraps a uniformly scaled arrow path in a 25 by 22 border, which serves as the click target.
    /// Its background is light blue while hovered and transparent once the pointer leaves.
    /// </summary>
    private static Border CreateMergeArrow(bool pointsRight, string toolTip)
    {
        var arrow = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(pointsRight
                ? "M 2,7 L 13,7 L 13,2 L 23,11 L 13,20 L 13,15 L 2,15 Z"
                : "M 23,7 L 12,7 L 12,2 L 2,11 L 12,20 L 12,15 L 23,15 Z"),
            Fill = new SolidColorBrush(Color.FromRgb(0, 137, 215)),
            Stretch = Stretch.Uniform,
            Margin = new Thickness(3)
        };
        var container = new Border
        {
            Width = 25,
            Height = 22,
            CornerRadius = new CornerRadius(5),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = toolTip,
            Child = arrow
        };
        container.MouseEnter += (_, _) => container.Background = new SolidColorBrush(Color.FromRgb(220, 239, 248));
        container.MouseLeave += (_, _) => container.Background = Brushes.Transparent;
        return container;
    }

    /// <summary>
    /// Zeichnet links und/oder rechts eine Klammer für den betroffenen Zeilenbereich.
    /// </summary>
    private static void AddMergeRangeBrackets(Canvas canvas, double arrowTop, double rangeBottom, bool showLeft = true, bool showRight = true)
    {
        // The bracket starts 23 px below arrowTop, just under a 22 px arrow, and ends no lower
        // than 3 px above the canvas bottom.
        var top = Math.Max(0, arrowTop + 23);
        var bottom = Math.Min(canvas.ActualHeight - 3, rangeBottom);
        // Gives the bracket a minimum height of 7 px, which one-line blocks need. With arrowTop
        // 48, one 16 px line and rangeBottom 64, top is 71 and bottom becomes 78, or 77 on an 80
        // px canvas. If the clamp leaves no height, nothing is drawn.
        if (bottom < top + 7)
        {
            bottom = Math.Min(canvas.ActualHeight - 3, top + 7);
        }
        if (bottom <= top)
        {
            return;
        }

        var stroke = Brushes.Black;
        var height = bottom - top;

        // Each bracket is a vertical stroke with a short foot along its bottom edge. With
        // hookToRight the stroke is at x 1 and the foot runs to x 7, otherwise the stroke is at x
        // 7 and the foot runs to x 1. It ignores hit testing so clicks pass through to the arrows
        // and editors.
        void AddBracket(double x, bool hookToRight)
        {
            var bracket = new Canvas { Width = 8, Height = height, IsHitTestVisible = false };
            var vertexX = hookToRight ? 1d : 7d;
            bracket.Children.Add(new System.Windows.Shapes.Line { X1 = vertexX, X2 = vertexX, Y1 = 0, Y2 = height, Stroke = stroke, StrokeThickness = 0.8 });
            bracket.Children.Add(new System.Windows.Shapes.Line { X1 = vertexX, X2 = hookToRight ? 7 : 1, Y1 = height, Y2 = height, Stroke = stroke, StrokeThickness = 0.8 });
            Canvas.SetLeft(bracket, x);
            Canvas.SetTop(bracket, top);
            Panel.SetZIndex(bracket, 5);
            canvas.Children.Add(bracket);
        }

        // The left bracket sits at x 5 and the right one at x 45.
        if (showLeft)
        {
            AddBracket(5, hookToRight: false);
        }
        if (showRight)
        {
            AddBracket(45, hookToRight: true);
        }
    }
    /// <summary>
    /// The forward and back buttons use mirrored chevrons and different margins, so the pair groups
    /// together when placed side by side.
    /// </summary>
    private static Button CreateDifferenceNavigationButton(bool forward, string toolTip)
    {
        var glyph = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(forward
                ? "M 4,2 L 10,8 L 4,14"
                : "M 10,2 L 4,8 L 10,14"),
            Stroke = new SolidColorBrush(Color.FromRgb(45, 88, 112)),
            StrokeThickness = 2.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform
        };

        var icon = new Viewbox { Width = 13, Height = 13, Child = glyph };
        return new Button
        {
            Content = icon,
            ToolTip = toolTip,
            Width = 30,
            Height = 28,
            Padding = new Thickness(7),
            Margin = forward ? new Thickness(3, 0, 8, 0) : new Thickness(12, 0, 0, 0)
        };
    }

    /// <summary>
    /// Draws one arrow for the current selection and returns true, or returns false without
    /// touching the canvas. The left editor is the source when it has a selection and either holds
    /// keyboard focus or the right editor has none; otherwise the right editor is the source if it
    /// has a selection.
    /// </summary>
    private static bool RenderSelectionMergeArrow(Canvas canvas, TextEditor leftEditor, TextEditor rightEditor, Action<bool> mergeSelection)
    {
        TextEditor? source = null;
        var leftToRight = true;
        if (leftEditor.SelectionLength > 0 && (leftEditor.IsKeyboardFocusWithin || rightEditor.SelectionLength == 0))
        {
            source = leftEditor;
            leftToRight = true;
        }
        else if (rightEditor.SelectionLength > 0)
        {
            source = rightEditor;
            leftToRight = false;
        }
        if (source is null || canvas.ActualHeight <= 0)
        {
            return false;
        }

        var firstLine = source.Document.GetLineByOffset(source.SelectionStart).LineNumber;
        var selectionEnd = source.SelectionStart + source.SelectionLength;
        var lastLine = source.Document.GetLineByOffset(Math.Max(source.SelectionStart, selectionEnd - 1)).LineNumber;
        var origin = source.TranslatePoint(new Point(0, 0), canvas).Y;
        var lineHeight = source.TextArea.TextView.DefaultLineHeight;
        var top = origin + (firstLine - 1) * lineHeight - source.VerticalOffset;
        // Returns false when the selection's first line is more than 12 px above the editor or
        // leaves less than 25 px, the enlarged arrow height, above the canvas bottom.
        if (top < origin - 12 || top > canvas.ActualHeight - 25)
        {
            return false;
        }

        // The canvas is cleared only after the arrow is known to be drawable, so a false result
        // leaves whatever was there before.
        canvas.Children.Clear();
        var visibleBlockBottom = origin + lastLine * lineHeight - source.VerticalOffset;
        // Draws a bracket only on the source side, with the left bracket for a left-to-right merge
        // and the right bracket otherwise.
        AddMergeRangeBrackets(canvas, top, visibleBlockBottom, leftToRight, !leftToRight);
        var arrow = CreateMergeArrow(
            leftToRight,
            leftToRight
                ? "Markierten Text nach rechts übernehmen"
                : "Markierten Text nach links übernehmen");
        // The selection arrow is larger, green and at z-index 20, which sets it apart from the
        // blue block arrows. The hover handlers from CreateMergeArrow still reset its background
        // to transparent when the pointer leaves.
        arrow.Width = 32;
        arrow.Height = 25;
        arrow.Background = new SolidColorBrush(Color.FromRgb(220, 244, 232));
        if (arrow.Child is System.Windows.Shapes.Path arrowPath)
        {
            arrowPath.Fill = new SolidColorBrush(Color.FromRgb(29, 139, 87));
        }
        arrow.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            mergeSelection(leftToRight);
        };
        Canvas.SetLeft(arrow, 13);
        Canvas.SetTop(arrow, top);
        Panel.SetZIndex(arrow, 20);
        canvas.Children.Add(arrow);
        return true;
    }
    private static Viewbox CreateSaveIcon()
    {
        var glyph = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 3,2 L 17,2 L 22,7 L 22,22 L 3,22 Z M 7,2 L 7,9 L 17,9 L 17,2 M 7,22 L 7,15 L 18,15 L 18,22"),
            Fill = Brushes.Transparent,
            Stroke = new SolidColorBrush(Color.FromRgb(45, 88, 112)),
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform
        };
        return new Viewbox { Width = 16, Height = 16, Child = glyph };
    }

    /// <summary>
    /// Stacks a header over the editor in a bordered DockPanel, and the editor, as the last child,
    /// fills the rest. Header column 0 takes the remaining width for the name and optional full
    /// path, column 1 holds the open button and column 2 the save button. A null action leaves its
    /// column empty.
    /// </summary>
    private static Border CreateComparePanel(string fileName, TextEditor editor, Action? saveAction, Action? openAction = null, Action<string>? dropAction = null, string? fullPath = null)
    {
        var dock = new DockPanel();
        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textPanel.Children.Add(new TextBlock { Text = fileName, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrWhiteSpace(fullPath))
        {
            textPanel.Children.Add(new TextBlock
            {
                Text = fullPath,
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(94, 111, 126)),
                Margin = new Thickness(0, 2, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = fullPath
            });
        }
        headerGrid.Children.Add(textPanel);

        if (openAction is not null)
        {
            var openButton = new Button
            {
                Content = CreateOpenIcon(),
                ToolTip = $"Datei für {fileName} öffnen",
                Width = 30,
                Height = 28,
                Padding = new Thickness(5),
                Margin = new Thickness(0, 0, 5, 0)
            };
            openButton.Click += (_, _) => openAction();
            Grid.SetColumn(openButton, 1);
            headerGrid.Children.Add(openButton);
        }

        if (saveAction is not null)
        {
            var saveButton = new Button
            {
                Content = CreateSaveIcon(),
                ToolTip = $"{fileName} speichern",
                Width = 30,
                Height = 28,
                Padding = new Thickness(6)
            };
            saveButton.Click += (_, _) => saveAction();
            Grid.SetColumn(saveButton, 2);
            headerGrid.Children.Add(saveButton);
        }

        var header = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(238, 242, 246)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(213, 224, 230)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 8, 12, 8),
            Child = headerGrid
        };
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);
        dock.Children.Add(editor);
        // The panel accepts drops only when dropAction is given.
        var bordered = new Border { Child = dock, BorderBrush = new SolidColorBrush(Color.FromRgb(213, 224, 230)), BorderThickness = new Thickness(1), AllowDrop = dropAction is not null };
        if (dropAction is not null)
        {
            bordered.DragOver += (_, args) =>
            {
                // Shows the copy cursor only for file drops and marks every other drag as not
                // allowed.
                args.Effects = args.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;
                args.Handled = true;
            };
            bordered.Drop += (_, args) =>
            {
                // Only the first dropped file is passed on, and any other drop data is ignored.
                if (args.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                {
                    dropAction(files[0]);
                }
                args.Handled = true;
            };
        }
        return bordered;
    }

    private static Viewbox CreateOpenIcon()
    {
        var glyph = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 2,6 L 9,6 L 11,9 L 22,9 L 18,20 L 2,20 Z M 2,6 L 2,3 L 9,3 L 12,6"),
            Fill = Brushes.Transparent,
            Stroke = new SolidColorBrush(Color.FromRgb(45, 88, 112)),
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform
        };
        return new Viewbox { Width = 18, Height = 18, Child = glyph };
    }
    /// <summary>
    /// Builds the tab header with a dirty marker, the name trimmed to 255 px and a close button.
    /// Closing asks for confirmation first and stops if it is refused. Otherwise it disposes every
    /// external file monitor of the comparison, removes its tab and refreshes the window state.
    /// </summary>
    private StackPanel CreateComparisonHeader(CompareTab comparison)
    {
        var closeButton = new Button
        {
            Content = "×",
            Tag = comparison,
            ToolTip = "Vergleich schließen",
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(5, 0, 5, 1),
            Margin = new Thickness(9, 0, 0, 0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };
        closeButton.Click += (_, e) =>
        {
            e.Handled = true;
            if (!ConfirmCloseWorkspaceTab(comparison.DisplayName, comparison.IsDirty))
            {
                return;
            }
            foreach (var monitor in comparison.ExternalFileMonitors)
            {
                monitor.Dispose();
            }
            DocumentsTab.Items.Remove(comparison.Tab);
            UpdateWindowState();
        };

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = (comparison.IsDirty ? "● " : "") + comparison.DisplayName,
            ToolTip = comparison.DisplayName,
            MaxWidth = 255,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(closeButton);
        return panel;
    }

    /// <summary>
    /// The detach action is discarded, so these two editors stay linked for as long as they exist.
    /// </summary>
    private static void SynchronizeScrolling(TextEditor left, TextEditor right)
    {
        EnableSynchronizedScrolling([left, right]);
    }

    /// <summary>
    /// Mirrors the scroll offsets of whichever editor scrolled last onto all the others. Events are
    /// coalesced into one pending Background-priority callback, latestSource records the most
    /// recent sender so the last one wins, and events raised while offsets are being applied are
    /// ignored through syncing. The returned action clears enabled, so a callback that is already
    /// queued does nothing, and it unhooks every handler.
    /// </summary>
    private static Action EnableSynchronizedScrolling(IReadOnlyList<TextEditor> editors)
    {
        bool syncing = false;
        bool updateScheduled = false;
        TextEditor? latestSource = null;
        var handlers = new List<(TextEditor Editor, EventHandler Handler)>();
        bool enabled = true;

        void ScheduleSynchronize(TextEditor source)
        {
            latestSource = source;
            if (updateScheduled || syncing || !enabled)
            {
                return;
            }

            updateScheduled = true;
            source.Dispatcher.BeginInvoke(new Action(() =>
            {
                updateScheduled = false;
                if (!enabled || latestSource is not { } current)
                {
                    return;
                }

                syncing = true;
                try
                {
                    foreach (var target in editors)
                    {
                        if (!ReferenceEquals(target, current))
                        {
                            target.ScrollToVerticalOffset(current.VerticalOffset);
                            target.ScrollToHorizontalOffset(current.HorizontalOffset);
                        }
                    }
                }
                finally
                {
                    syncing = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        foreach (var editor in editors)
        {
            // Each iteration declares its own editor variable, so each handler reports the editor
            // it was attached to.
            EventHandler handler = (_, _) => ScheduleSynchronize(editor);
            handlers.Add((editor, handler));
            editor.TextArea.TextView.ScrollOffsetChanged += handler;
        }

        return () =>
        {
            enabled = false;
            foreach (var (editor, handler) in handlers)
            {
                editor.TextArea.TextView.ScrollOffsetChanged -= handler;
            }
        };
    }

}
