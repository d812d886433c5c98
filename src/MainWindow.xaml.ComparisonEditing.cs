/*
 * Handles editing inside a two-pane comparison view. Selections or whole rows can be merged from
 * one side into the other, after which both texts are realigned, the difference counts and
 * highlights are rebuilt, and merge controls and the overview strip are redrawn. Undo and redo
 * work by pushing whole-comparison snapshots onto two stacks. Every change to the shared rows list
 * follows one order: replace the rows, call RebuildDiffInfos, regenerate each editor's text from
 * its side of the rows, then call RefreshDisplay. Helper types keep the two editors' scrolling in
 * step, draw a clickable overview of changed rows, and route document commands through the main
 * window.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NcCodeEditor.Comparison;
using NcCodeEditor.Models;
using NcCodeEditor.Services;
using ICSharpCode.AvalonEdit;

namespace NcCodeEditor;

public partial class MainWindow : Window
{
    private sealed partial class ComparisonEditorContext
    {
        /// <summary>
        /// Copies the selected text of one editor into the other at the same line and column, then
        /// realigns both texts. Here leftToRight is the direction in document terms; callers
        /// convert from on-screen direction when the sides are swapped.
        /// </summary>
        internal void MergeSelection(bool leftToRight)
        {
            var source = leftToRight ? leftEditor : rightEditor;
            var target = leftToRight ? rightEditor : leftEditor;
            // An empty selection merges nothing and leaves the undo stack unchanged.
            if (source.SelectionLength <= 0)
            {
                return;
            }

            // The snapshot is taken before any change so UndoComparison can restore it. Redo is
            // cleared because a new edit makes the redo history invalid.
            comparisonUndo.Push(CurrentComparisonSnapshot());
            comparisonRedo.Clear();
            // Only the side that receives text becomes dirty.
            if (leftToRight)
            {
                comparisonContext.comparison.RightDirty = true;
            }
            else
            {
                comparisonContext.comparison.LeftDirty = true;
            }

            var selectionStart = source.SelectionStart;
            var selectionEnd = selectionStart + source.SelectionLength;
            var startLocation = source.Document.GetLocation(selectionStart);
            var lastOffset = Math.Max(selectionStart, selectionEnd - 1);
            var lastLine = source.Document.GetLineByOffset(lastOffset).LineNumber;
            var sourceIsLeft = source == leftEditor;
            // If any selected row has no line on the source side, that row is a gap, and copying
            // it as text would lose the gap. Those rows are merged as whole lines through MergeComparisonLines
            // instead, and the snapshot pushed above is dropped again.
            if (Enumerable.Range(startLocation.Line - 1, lastLine - startLocation.Line + 1)
                .Any(rowIndex => rowIndex < rows.Count && (sourceIsLeft ? rows[rowIndex].Left is null : rows[rowIndex].Right is null)))
            {
                // The undo entry is removed here, so only what MergeComparisonLines records stays on the undo stack.
                comparisonUndo.Pop();
                // Row indices are zero-based line numbers and the range is inclusive at both ends.
                MergeComparisonLines(startLocation.Line - 1, lastLine - 1, leftToRight);
                // Collapses the selection to a caret at its old start, clamped because the source
                // text may now be shorter.
                source.Select(Math.Min(selectionStart, source.Document.TextLength), 0);
                return;
            }

            var endLocation = source.Document.GetLocation(selectionEnd);
            var targetStartLine = target.Document.GetLineByNumber(Math.Min(startLocation.Line, target.Document.LineCount));
            var targetEndLine = target.Document.GetLineByNumber(Math.Min(endLocation.Line, target.Document.LineCount));
            var targetStart = targetStartLine.Offset + Math.Min(startLocation.Column - 1, targetStartLine.Length);
            var targetEnd = targetEndLine.Offset + Math.Min(endLocation.Column - 1, targetEndLine.Length);
            if (targetEnd < targetStart)
            {
                targetEnd = targetStart;
            }

            var selectedText = source.Document.GetText(selectionStart, source.SelectionLength);
            var targetText = target.Text;
            // The selection replaces the matching span in the target rather than being inserted
            // beside it.
            var mergedText = targetText.Substring(0, targetStart) + selectedText + targetText.Substring(targetEnd);
            var leftText = leftToRight ? leftEditor.Text : mergedText;
            var rightText = leftToRight ? mergedText : rightEditor.Text;
            // Both full texts are aligned again from scratch. The split accepts CRLF, LF and CR
            // endings, so mixed line endings still give one entry per line.
            var aligned = LineComparer.Align(Regex.Split(leftText, "\r\n|\n|\r"), Regex.Split(rightText, "\r\n|\n|\r"));
            rows.Clear();
            rows.AddRange(aligned);
            RebuildDiffInfos();
            UpdateComparisonEditorText(leftEditor, rows.Select(row => row.Left));
            UpdateComparisonEditorText(rightEditor, rows.Select(row => row.Right));
            source.Select(Math.Min(selectionStart, source.Document.TextLength), 0);
            comparisonContext.UpdateComparisonTabHeader();
            RefreshDisplay();
        }

        /// <summary>
        /// Applies the font settings and recounts the differences. It rebuilds each row's display
        /// info for both sides, then updates the statistics, the toggle label, the editors, the
        /// overview and the merge controls.
        /// </summary>
        internal void RefreshDisplay()
        {
            var fontFamily = new FontFamily(comparisonContext.owner._settings.FontFamily);
            leftEditor.FontFamily = fontFamily;
            rightEditor.FontFamily = fontFamily;
            leftEditor.FontSize = comparisonContext.owner._settings.FontSize;
            rightEditor.FontSize = comparisonContext.owner._settings.FontSize;

            var differences = 0;
            var unimportant = 0;
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                // A row with the default kind on both sides counts as equal. Each changed row is
                // counted in exactly one of the two totals.
                var changed = row.LeftKind != default || row.RightKind != default;
                // The three ignore settings decide which changes are classed as unimportant. The
                // check runs only for changed rows.
                var isUnimportant = changed && IsUnimportantDifference(
                    row,
                    comparisonContext.owner._settings.IgnoreWhitespaceDifferences,
                    comparisonContext.owner._settings.IgnoreCommentDifferences,
                    comparisonContext.owner._settings.IgnorePositiveSignDifferences);
                if (changed)
                {
                    if (isUnimportant)
                    {
                        unimportant++;
                    }
                    else
                    {
                        differences++;
                    }
                }

                // leftInfos and rightInfos are written by row index, so they must already be sized
                // to rows. Callers that replace rows call RebuildDiffInfos before this method.
                leftInfos[index] = CreateDisplayInfo(row.LeftKind, row.LeftDiffStart, row.LeftDiffLength, isUnimportant, unimportantVisible);
                rightInfos[index] = CreateDisplayInfo(row.RightKind, row.RightDiffStart, row.RightDiffLength, isUnimportant, unimportantVisible);
            }

            statisticsText.Text = $"Unterschiede: {differences:N0}   •   Unwichtig: {unimportant:N0}   •   Zeit: {FormatComparisonTime(comparisonTimer.Elapsed)}";
            showUnimportant.Content = unimportantVisible ? "Unwichtige ausblenden" : "Unwichtige anzeigen";
            leftEditor.TextArea.TextView.Redraw();
            rightEditor.TextArea.TextView.Redraw();
            (overview.Tag as Action)?.Invoke();
            refreshAllMergeControls();
        }

        /// <summary>
        /// When the sides are swapped, the right editor is shown on the left. The info lists are
        /// therefore passed in on-screen order, and the on-screen direction is inverted before
        /// MergeComparisonLines runs.
        /// </summary>
        internal void DrawMergeButtons()
        {
            if (swapped)
            {
                RenderMergeButtons(mergeCanvas, rows, rightInfos, leftInfos, rightEditor,
                    (start, end, visualLeftToRight) => MergeComparisonLines(start, end, !visualLeftToRight));
                return;
            }

            RenderMergeButtons(mergeCanvas, rows, leftInfos, rightInfos, leftEditor, MergeComparisonLines);
        }

        internal void UpdateSelectionMergeArrow()
        {
            // Uses the same on-screen-to-document inversion as DrawMergeButtons.
            var rendered = swapped
                ? RenderSelectionMergeArrow(mergeCanvas, rightEditor, leftEditor, visualLeftToRight => MergeSelection(!visualLeftToRight))
                : RenderSelectionMergeArrow(mergeCanvas, leftEditor, rightEditor, MergeSelection);
            // If no selection arrow was drawn, the regular merge buttons are refreshed instead.
            if (!rendered)
            {
                refreshMergeButtons();
            }
        }

        /// <summary>
        /// Folds bursts of layout and size events into one refresh at Render priority.
        /// </summary>
        internal void ScheduleMergeRefresh()
        {
            if (mergeRefreshScheduled)
            {
                return;
            }

            mergeRefreshScheduled = true;
            comparisonContext.owner.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // The flag is cleared before the refresh, so events raised during the refresh can
                // schedule another pass.
                mergeRefreshScheduled = false;
                refreshAllMergeControls();
            }));
        }

        internal void OnMergeLayoutChanged(object? sender, EventArgs e)
        {
            ScheduleMergeRefresh();
        }

        internal void OnMergeLayoutSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ScheduleMergeRefresh();
        }

        internal void ToggleUnimportant_Click(object sender, RoutedEventArgs e)
        {
            // Only the display changes; the two totals stay the same.
            unimportantVisible = !unimportantVisible;
            RefreshDisplay();
        }

        internal bool CanUndoComparison()
        {
            return comparisonUndo.Count > 0;
        }

        internal bool CanRedoComparison()
        {
            return comparisonRedo.Count > 0;
        }

        internal void UndoComparison()
        {
            if (comparisonUndo.Count == 0)
            {
                return;
            }

            // The current state goes onto the redo stack before the undo snapshot replaces it.
            // RedoComparison mirrors this with the stacks reversed.
            comparisonRedo.Push(CurrentComparisonSnapshot());
            RestoreComparisonSnapshot(comparisonUndo.Pop());
        }

        internal void RedoComparison()
        {
            if (comparisonRedo.Count == 0)
            {
                return;
            }

            comparisonUndo.Push(CurrentComparisonSnapshot());
            RestoreComparisonSnapshot(comparisonRedo.Pop());
        }

        /// <summary>
        /// Swaps only the on-screen order. The text, rows and dirty flags stay with their sides,
        /// while the grid columns, title, tab header, editor order and recent-comparison entry all
        /// follow the new order.
        /// </summary>
        internal void SwapSides_Click(object sender, RoutedEventArgs e)
        {
            swapped = !swapped;
            Grid.SetColumn(leftPanel, swapped ? 3 : 1);
            Grid.SetColumn(rightPanel, swapped ? 1 : 3);
            comparisonContext.comparison.DisplayName = swapped
                ? comparisonContext.rightFileName + " ⇄ " + comparisonContext.leftFileName
                : comparisonContext.leftFileName + " ⇄ " + comparisonContext.rightFileName;
            if (comparisonContext.comparison.Tab is not null)
            {
                comparisonContext.comparison.Tab.Header = comparisonContext.owner.CreateComparisonHeader(comparisonContext.comparison);
            }

            if (!swapped)
            {
                comparisonContext.comparison.Editors = [leftEditor, rightEditor];
            }
            else
            {
                comparisonContext.comparison.Editors = [rightEditor, leftEditor];
            }

            // fileNames[0] is the left file and fileNames[1] the right one, so the entry is
            // recorded in on-screen order.
            comparisonContext.owner.AddRecentComparison(
                swapped ? comparisonContext.fileNames[1] : comparisonContext.fileNames[0],
                swapped ? comparisonContext.fileNames[0] : comparisonContext.fileNames[1]);
            ScheduleMergeRefresh();
            comparisonContext.owner.UpdateWindowState();
        }

        /// <summary>
        /// Builds the print columns in on-screen order, each with highlights taken from its own
        /// side's display infos.
        /// </summary>
        internal PrintJob CreatePrintJob()
        {
            var title = comparisonContext.comparison.DisplayName;
            IReadOnlyList<PrintColumn> columns;
            if (!swapped)
            {
                columns =
                [
                    new PrintColumn(comparisonContext.leftFileName, leftEditor.Text, CreatePrintHighlights(leftInfos)),
                    new PrintColumn(comparisonContext.rightFileName, rightEditor.Text, CreatePrintHighlights(rightInfos))
                ];
            }
            else
            {
                columns =
                [
                    new PrintColumn(comparisonContext.rightFileName, rightEditor.Text, CreatePrintHighlights(rightInfos)),
                    new PrintColumn(comparisonContext.leftFileName, leftEditor.Text, CreatePrintHighlights(leftInfos))
                ];
            }

            return new PrintJob(title, columns);
        }

        /// <summary>
        /// Rereads one side from disk and realigns it against the other side's current text,
        /// unsaved merges included. Any exception after confirmation is caught here, because an
        /// async void method cannot pass it to a caller.
        /// </summary>
        internal async void ReloadExternallyChangedFile(bool left)
        {
            var dirty = left ? comparisonContext.comparison.LeftDirty : comparisonContext.comparison.RightDirty;
            var fileName = left ? comparisonContext.leftFileName : comparisonContext.rightFileName;
            comparisonContext.owner.DocumentsTab.SelectedItem = comparisonContext.tab;
            var warning = dirty
                ? "\n\n" + LocalizationService.Text("Nicht gespeicherte Änderungen auf dieser Seite werden beim Neuladen verworfen.")
                : string.Empty;
            if (!comparisonContext.owner.ConfirmReloadAfterExternalChange(fileName, warning))
            {
                return;
            }

            try
            {
                comparisonTimer.Restart();
                var changedLines = await File.ReadAllLinesAsync(left ? comparisonContext.fileNames[0] : comparisonContext.fileNames[1], Encoding.UTF8);
                // Gap rows have a null line, so skipping them recovers exactly the other side's
                // text.
                var otherLines = rows
                    .Select(row => left ? row.Right : row.Left)
                    .Where(line => line is not null)
                    .Select(line => line!)
                    .ToArray();
                // Alignment runs on a worker thread. The argument order keeps the left text first
                // whichever side was reloaded.
                var aligned = await Task.Run(() => left
                    ? LineComparer.Align(changedLines, otherLines)
                    : LineComparer.Align(otherLines, changedLines));
                comparisonTimer.Stop();
                // The tab may have been closed during the awaits; in that case the new alignment
                // is discarded.
                if (!comparisonContext.owner.DocumentsTab.Items.Contains(comparisonContext.tab))
                {
                    return;
                }

                rows.Clear();
                rows.AddRange(aligned);
                RebuildDiffInfos();
                UpdateComparisonEditorText(leftEditor, rows.Select(row => row.Left));
                UpdateComparisonEditorText(rightEditor, rows.Select(row => row.Right));
                if (left)
                {
                    // Only the reloaded side becomes clean; the other side keeps its unsaved
                    // state.
                    comparisonContext.comparison.LeftDirty = false;
                }
                else
                {
                    comparisonContext.comparison.RightDirty = false;
                }

                // Old snapshots describe the content before the reload, so both stacks are
                // emptied.
                comparisonUndo.Clear();
                comparisonRedo.Clear();
                comparisonContext.UpdateComparisonTabHeader();
                RefreshDisplay();
            }
            catch (Exception exception)
            {
                // Rows are replaced only after reading and aligning succeed, so a failure leaves
                // the comparison as it was.
                System.Windows.MessageBox.Show(
                    comparisonContext.owner,
                    exception.Message,
                    LocalizationService.Text("Datei konnte nicht neu geladen werden"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        internal void ReloadLeftFile()
        {
            ReloadExternallyChangedFile(true);
        }

        internal void ReloadRightFile()
        {
            ReloadExternallyChangedFile(false);
        }
    }

    /// <summary>
    /// Keeps several editors at the same vertical offset. Scroll events only record the latest
    /// source, and one Render-priority callback copies that editor's offset to the others.
    /// </summary>
    private sealed class ScrollSynchronizer
    {
        public bool enabled;
        /// <summary>
        /// Set while offsets are being copied, so scroll events raised by that copying are not
        /// treated as new sources.
        /// </summary>
        public bool syncing;
        public TextEditor? latestSource;
        public bool updateScheduled;
        public IReadOnlyList<TextEditor> editors = null!;
        public List<(TextEditor Editor, EventHandler Handler)> handlers = null!;

        internal void Synchronize(TextEditor source)
        {
            if (!enabled || syncing)
            {
                return;
            }

            latestSource = source;
            if (updateScheduled)
            {
                return;
            }

            updateScheduled = true;
            source.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                updateScheduled = false;
                if (latestSource is null)
                {
                    return;
                }

                var origin = latestSource;
                var offset = origin.VerticalOffset;
                syncing = true;
                foreach (var editor in editors)
                {
                    // Editors already within half a unit of the offset are not scrolled again.
                    if (editor != origin && Math.Abs(editor.VerticalOffset - offset) >= 0.5)
                    {
                        editor.ScrollToVerticalOffset(offset);
                    }
                }

                syncing = false;
            }));
        }

        internal void Detach()
        {
            // Disabling first stops new Synchronize calls; each recorded handler is then removed
            // from the editor it was added to.
            enabled = false;
            foreach (var (editor, handler) in handlers)
            {
                editor.TextArea.TextView.ScrollOffsetChanged -= handler;
            }
        }
    }

    /// <summary>
    /// Ties one editor to the synchronizer so the handler reports that editor, whatever the event
    /// sender is.
    /// </summary>
    private sealed class ScrollSubscription
    {
        public TextEditor editor = null!;
        public ScrollSynchronizer synchronizer = null!;

        internal void OnScrollOffsetChanged(object? sender, EventArgs e)
        {
            synchronizer.Synchronize(editor);
        }
    }

    /// <summary>
    /// Draws a strip with one marker per run of changed rows, positioned in proportion to the row
    /// count. A viewport rectangle shows the visible part of the left editor, and clicking or
    /// dragging the strip scrolls both editors.
    /// </summary>
    private sealed class ComparisonOverview
    {
        public Canvas canvas = null!;
        public TextEditor leftEditor = null!;
        public Border viewport = null!;
        public IReadOnlyList<DiffRow> rows = null!;
        public IReadOnlyList<DiffLineInfo> leftInfos = null!;
        public IReadOnlyList<DiffLineInfo> rightInfos = null!;
        public TextEditor rightEditor = null!;
        public bool draggingViewport;

        internal void UpdateViewport()
        {
            if (canvas.ActualHeight <= 0)
            {
                return;
            }

            var textView = leftEditor.TextArea.TextView;
            // The document height is at least the view height, so a short document gets a
            // full-height viewport. The viewport is never shorter than 12 units unless the canvas
            // is. With a view of 400, a document of 4000, a canvas of 200 and an offset of 1800,
            // the height is 20 and the top is 90.
            var documentHeight = Math.Max(textView.DocumentHeight, textView.ActualHeight);
            if (documentHeight <= 0)
            {
                return;
            }

            var height = Math.Clamp(textView.ActualHeight / documentHeight * canvas.ActualHeight, Math.Min(12, canvas.ActualHeight), canvas.ActualHeight);
            var top = Math.Clamp(leftEditor.VerticalOffset / documentHeight * canvas.ActualHeight, 0, Math.Max(0, canvas.ActualHeight - height));
            Canvas.SetLeft(viewport, 1);
            Canvas.SetTop(viewport, top);
            viewport.Width = Math.Max(0, canvas.ActualWidth - 2);
            viewport.Height = height;
        }

        internal void RenderMarkers()
        {
            // Clearing also removes the viewport, which is added back after the markers.
            canvas.Children.Clear();
            if (canvas.ActualHeight <= 0 || rows.Count == 0)
            {
                return;
            }

            var index = 0;
            while (index < rows.Count)
            {
                if (leftInfos[index].Kind == default && rightInfos[index].Kind == default)
                {
                    index++;
                    continue;
                }

                var start = index;
                // A run is unimportant if either side is marked unimportant. It ends at an
                // unchanged row or at a row of the other category.
                var unimportant = leftInfos[index].Kind == DiffKind.Unimportant || rightInfos[index].Kind == DiffKind.Unimportant;
                while (index + 1 < rows.Count
                       && (leftInfos[index + 1].Kind != default || rightInfos[index + 1].Kind != default)
                       && unimportant == (leftInfos[index + 1].Kind == DiffKind.Unimportant || rightInfos[index + 1].Kind == DiffKind.Unimportant))
                {
                    index++;
                }

                var end = index;
                // With 1000 rows and a canvas of 200, rows 100 to 101 give a top of 20 and a
                // height of max(3, 0.4), which is 3.
                var top = (double)start / rows.Count * canvas.ActualHeight;
                var height = Math.Max(3, (double)(end - start + 1) / rows.Count * canvas.ActualHeight);
                var marker = new System.Windows.Shapes.Rectangle
                {
                    Width = 13,
                    Height = height,
                    Fill = unimportant
                        ? new SolidColorBrush(Color.FromRgb(211, 159, 45))
                        : new SolidColorBrush(Color.FromRgb(211, 67, 67)),
                    ToolTip = unimportant
                        ? $"Unwichtiger Unterschied ab Zeile {start + 1}"
                        : $"Unterschied ab Zeile {start + 1}"
                };
                Canvas.SetLeft(marker, 5);
                Canvas.SetTop(marker, top);
                canvas.Children.Add(marker);
                // Steps past the last row of the run.
                index++;
            }

            canvas.Children.Add(viewport);
            System.Windows.Controls.Panel.SetZIndex(viewport, 10);
            UpdateViewport();
        }

        /// <summary>
        /// Centres the viewport on the pointer, clamps it to the track and maps its top onto the
        /// scrollable range. With a canvas of 200, a viewport of 20 and a pointer at 110, the top
        /// is 100 and the track is 180, so a scrollable range of 3600 gives an offset of 2000.
        /// </summary>
        internal void ScrollToPointer(double pointerY)
        {
            if (canvas.ActualHeight <= 0)
            {
                return;
            }

            var textView = leftEditor.TextArea.TextView;
            var documentHeight = Math.Max(textView.DocumentHeight, textView.ActualHeight);
            var scrollableHeight = Math.Max(0, documentHeight - textView.ActualHeight);
            var viewportHeight = viewport.ActualHeight > 0 ? viewport.ActualHeight : 12;
            var top = Math.Clamp(pointerY - viewportHeight / 2, 0, Math.Max(0, canvas.ActualHeight - viewportHeight));
            var trackHeight = Math.Max(1, canvas.ActualHeight - viewportHeight);
            var offset = top / trackHeight * scrollableHeight;
            leftEditor.ScrollToVerticalOffset(offset);
            rightEditor.ScrollToVerticalOffset(offset);
            UpdateViewport();
        }

        internal void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            RenderMarkers();
        }

        internal void OnEditorScrollChanged(object? sender, EventArgs e)
        {
            UpdateViewport();
        }

        internal void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            draggingViewport = true;
            // Capture keeps move and release events arriving while the pointer is outside the
            // strip.
            canvas.CaptureMouse();
            ScrollToPointer(e.GetPosition(canvas).Y);
            e.Handled = true;
        }

        internal void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!draggingViewport || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            ScrollToPointer(e.GetPosition(canvas).Y);
            e.Handled = true;
        }

        internal void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!draggingViewport)
            {
                return;
            }

            draggingViewport = false;
            canvas.ReleaseMouseCapture();
            e.Handled = true;
        }

        internal void OnLostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Ends a drag that lost capture without a button release.
            draggingViewport = false;
        }
    }

    /// <summary>
    /// Each action first selects this document's tab, so the window's handlers run with this
    /// document's tab selected.
    /// </summary>
    private sealed class DocumentActions
    {
        public MainWindow window = null!;
        public DocumentTab document = null!;

        internal void SelectDocument()
        {
            window.DocumentsTab.SelectedItem = document.Tab;
        }

        internal void InvertCoordinates()
        {
            SelectDocument();
            window.InvertCoordinates_Click(window, new RoutedEventArgs());
        }

        internal void SwapArcDirection()
        {
            SelectDocument();
            window.SwapArcDirection_Click(window, new RoutedEventArgs());
        }

        internal void CreateEngraving()
        {
            SelectDocument();
            window.CreateEngraving_Click(window, new RoutedEventArgs());
        }

        internal void ShowFind()
        {
            SelectDocument();
            window.ShowSearch(false);
        }

        internal void ShowReplace()
        {
            SelectDocument();
            window.ShowSearch(true);
        }

        internal void Undo()
        {
            SelectDocument();
            if (document.Editor.CanUndo)
            {
                document.Editor.Undo();
            }
        }

        internal void Redo()
        {
            SelectDocument();
            if (document.Editor.CanRedo)
            {
                document.Editor.Redo();
            }
        }

        internal void Copy()
        {
            SelectDocument();
            ExecuteEditorCommand(ApplicationCommands.Copy, document.Editor);
        }

        internal void Paste()
        {
            SelectDocument();
            ExecuteEditorCommand(ApplicationCommands.Paste, document.Editor);
        }

        internal void Cut()
        {
            SelectDocument();
            ExecuteEditorCommand(ApplicationCommands.Cut, document.Editor);
        }
    }
}
