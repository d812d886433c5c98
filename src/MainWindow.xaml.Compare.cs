/*
 * Opens a side-by-side comparison of two NC program files in a new document tab. OpenComparison
 * gets two paths from a dialog or from the caller. If the pair matches a recent comparison, it
 * takes that entry's side order. It shows read-only previews while both files load, aligns the
 * lines on a worker thread, then replaces the tab content with the full comparison layout. From
 * then on, a ComparisonContext and a ComparisonEditorContext hold the state: editors, panels,
 * toolbar buttons and file monitors are wired to their members, and the CompareTab receives
 * delegates so window-level commands can reach them. The helpers at the end build the loading and
 * error content and decide whether a differing row is unimportant and how it is displayed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NcCodeEditor.Comparison;
using NcCodeEditor.Models;
using NcCodeEditor.Services;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
using System.Text.Json;

namespace NcCodeEditor;

public partial class MainWindow : Window
{
    /// <summary>
    /// With predefinedFiles null the user picks the files in a dialog; otherwise the given paths
    /// are used as they are. Failures inside the try block are shown in the tab rather than thrown,
    /// so the tab stays open with an error text.
    /// </summary>
    private async void OpenComparison(string[]? predefinedFiles = null)
    {
        string[] fileNames;

        if (predefinedFiles is null)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Zwei NC-Programme auswählen",
                Multiselect = true,
                Filter = "NC-Dateien|*.nc;*.tap;*.cnc;*.gcode;*.mpf;*.spf;*.dnc;*.prg;*.h|HEIDENHAIN-Dateien|*.h|Textdateien|*.txt|Alle Dateien|*.*"
            };

            // ShowDialog returns a nullable bool, and both false and null mean the user cancelled;
            // no tab is created in that case.
            if (dialog.ShowDialog(this) != true)
                return;

            fileNames = dialog.FileNames;
        }
        else
        {
            fileNames = predefinedFiles;
        }

        // The recent-items lookup runs only when exactly two paths are present. It compares full
        // paths case-insensitively and accepts the pair in either order. For example, selecting B
        // then A when the recent list holds A ⇄ B reorders the paths to A, B. The paths are then
        // taken from the stored entry, so the previous left/right layout is restored.
        if (fileNames.Length == 2)
        {
            var firstPath = Path.GetFullPath(fileNames[0]);
            var secondPath = Path.GetFullPath(fileNames[1]);
            var recentComparison = _settings.RecentItems.FirstOrDefault(item =>
                item.Kind == "Comparison" &&
                !string.IsNullOrWhiteSpace(item.Path2) &&
                ((string.Equals(item.Path1, firstPath, StringComparison.OrdinalIgnoreCase) &&
                  string.Equals(item.Path2, secondPath, StringComparison.OrdinalIgnoreCase)) ||
                 (string.Equals(item.Path1, secondPath, StringComparison.OrdinalIgnoreCase) &&
                  string.Equals(item.Path2, firstPath, StringComparison.OrdinalIgnoreCase))));

            if (recentComparison?.Path2 is not null)
                fileNames = new[] { recentComparison.Path1, recentComparison.Path2 };
        }

        // Multiselect allows any number of files, and a caller can pass any array. One, three or
        // zero paths end here with a hint and without a tab.
        if (fileNames.Length != 2)
        {
            MessageBox.Show(
                this,
                "Bitte genau zwei NC-Dateien auswählen.",
                "Programme vergleichen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var leftFileName = Path.GetFileName(fileNames[0]);
        var rightFileName = Path.GetFileName(fileNames[1]);

        // DisplayName uses only the file names, so two files with the same name in different
        // folders show as, for example, "a.nc ⇄ a.nc".
        var comparison = new CompareTab
        {
            DisplayName = $"{leftFileName} ⇄ {rightFileName}",
            LeftFilePath = fileNames[0],
            RightFilePath = fileNames[1]
        };

        // The preview editors and the status text come back through out parameters, so the later
        // steps can fill them after the reads finish without searching the visual tree.
        var loadingContent = CreateLoadingComparisonContent(
            leftFileName,
            rightFileName,
            out var loadingLeftPreview,
            out var loadingRightPreview,
            out var loadingStatus);

        var tab = new TabItem
        {
            Content = loadingContent,
            Tag = comparison
        };

        // The comparison and its tab reference each other: Tag points to the comparison and
        // comparison.Tab points back. The header is built now for the loading state and built
        // again once the comparison is complete.
        comparison.Tab = tab;
        tab.Header = CreateComparisonHeader(comparison);

        // The tab is added and selected before any file is read, so the loading view is visible at
        // once. EnsureHomeTab and UpdateWindowState run after the new tab is in the collection.
        DocumentsTab.Items.Add(tab);
        EnsureHomeTab();
        DocumentsTab.SelectedItem = tab;
        UpdateWindowState();

        try
        {
            var comparisonTimer = Stopwatch.StartNew();

            // Both reads start before anything is awaited, so they run concurrently. A failing
            // read, such as a missing file, makes WhenAll throw into the catch block.
            var leftReadTask = File.ReadAllLinesAsync(fileNames[0], Encoding.UTF8);
            var rightReadTask = File.ReadAllLinesAsync(fileNames[1], Encoding.UTF8);

            await Task.WhenAll(leftReadTask, rightReadTask);

            // The user can close the tab while the files load. If it is no longer in DocumentsTab,
            // the method stops without touching any controls; the same check follows the
            // alignment.
            if (!DocumentsTab.Items.Contains(tab))
                return;

            // Both tasks have already completed, so these awaits only take their results.
            var left = await leftReadTask;
            var right = await rightReadTask;

            // The previews show the raw file lines joined with Environment.NewLine before any
            // alignment exists. Their scrolling is already synchronized.
            loadingLeftPreview.Text = string.Join(Environment.NewLine, left);
            loadingRightPreview.Text = string.Join(Environment.NewLine, right);

            loadingStatus.Text = "Vergleich wird berechnet …";

            // Yielding at Render priority lets WPF draw the filled previews and the new status
            // text before the long alignment starts.
            await Dispatcher.Yield(DispatcherPriority.Render);

            // Align runs on the thread pool so the window stays responsive. Each returned row
            // pairs a left and a right line with a kind and a highlighted range for each side.
            var rows = await Task.Run(() => LineComparer.Align(left, right));

            // The stopwatch measures reading and alignment only, not the construction of the
            // editors below.
            comparisonTimer.Stop();

            if (!DocumentsTab.Items.Contains(tab))
                return;

            // One DiffLineInfo per row and side, at the same index as in rows. The editors, the
            // overview and the merge logic all read these lists.
            var leftInfos = rows.Select(r => new DiffLineInfo(r.LeftKind, r.LeftDiffStart, r.LeftDiffLength)).ToList();
            var rightInfos = rows.Select(r => new DiffLineInfo(r.RightKind, r.RightDiffStart, r.RightDiffLength)).ToList();

            // The two contexts hold the comparison's state and do its work: merging, undo, saving,
            // navigation and reloading. Every control below is hooked to their members.
            var comparisonContext = new ComparisonContext
            {
                comparison = comparison,
                owner = this,
                fileNames = fileNames,
                leftFileName = leftFileName,
                rightFileName = rightFileName,
                tab = tab
            };
            // The context keeps the original file lines apart from the aligned rows. Its undo and
            // redo stacks start empty for each new comparison.
            var context = new ComparisonEditorContext
            {
                comparisonContext = comparisonContext,
                leftLines = left,
                rightLines = right,
                rows = rows,
                leftInfos = leftInfos,
                rightInfos = rightInfos,
                comparisonTimer = comparisonTimer,
                comparisonUndo = new(),
                comparisonRedo = new()
            };

            // The hatch marks the placeholder lines that exist only on the other side.
            var leftEditor = CreateComparisonEditor(
                rows.Select(r => r.Left),
                leftInfos,
                context.IsLeftLineMissing);

            // Each editor gets one line per row, so row i is shown at the same height on both
            // sides.
            var rightEditor = CreateComparisonEditor(
                rows.Select(r => r.Right),
                rightInfos,
                context.IsRightLineMissing);

            // The missing-line callbacks were bound to the context before the editors existed, so
            // the editors are attached to it only now.
            context.leftEditor = leftEditor;
            context.rightEditor = rightEditor;
            comparison.Editors = new[] { leftEditor, rightEditor };

            // Keyboard focus on either side is reported to the context.
            leftEditor.GotKeyboardFocus += context.LeftEditor_GotKeyboardFocus;
            rightEditor.GotKeyboardFocus += context.RightEditor_GotKeyboardFocus;
            // Synchronized scrolling keeps aligned rows at the same height on both sides.
            SynchronizeScrolling(leftEditor, rightEditor);

            // The columns are a 27-pixel overview strip, the left panel, a 58-pixel merge strip
            // and the right panel; both panels share the remaining width equally.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(27) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // Each panel saves its side, opens another file for it or takes a dropped one.
            var leftPanel = CreateComparePanel(
                leftFileName,
                leftEditor,
                context.SaveLeft,
                comparisonContext.SelectLeftFile,
                comparisonContext.ReplaceLeftFile,
                fileNames[0]);

            // The right panel is wired like the left one, to the right-side members of both
            // contexts.
            var rightPanel = CreateComparePanel(
                rightFileName,
                rightEditor,
                context.SaveRight,
                comparisonContext.SelectRightFile,
                comparisonContext.ReplaceRightFile,
                fileNames[1]);

            context.leftPanel = leftPanel;
            context.rightPanel = rightPanel;
            // SaveAll lets the window save both sides through the CompareTab without knowing the
            // context.
            comparison.SaveAll = context.SaveBothComparisonSides;

            // The overview strip receives the same rows and display infos as the editors, plus
            // both editors.
            var overview = CreateDiffOverview(rows, leftInfos, rightInfos, leftEditor, rightEditor);

            var mergeCanvas = new Canvas
            {
                Background = new SolidColorBrush(Color.FromRgb(238, 242, 246)),
                ClipToBounds = true
            };
            // The context keeps the overview and the merge canvas so its refreshes can redraw them
            // after merges and toggles.
            context.overview = overview;
            context.mergeCanvas = mergeCanvas;

            Grid.SetColumn(overview, 0);
            Grid.SetColumn(leftPanel, 1);
            Grid.SetColumn(rightPanel, 3);
            Grid.SetColumn(mergeCanvas, 2);

            grid.Children.Add(leftPanel);
            grid.Children.Add(mergeCanvas);
            grid.Children.Add(rightPanel);
            grid.Children.Add(overview);

            var toolbar = new Grid();

            // Column 0 is a star column that holds the statistics text, so the four auto-width
            // controls sit at the right edge.
            for (var i = 0; i < 5; i++)
                toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

            var statisticsText = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(45, 88, 112)),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };

            toolbar.Children.Add(statisticsText);
            context.statisticsText = statisticsText;

            var previousDifferenceButton = CreateDifferenceNavigationButton(
                forward: false,
                toolTip: "Zum vorherigen Unterschied");

            var nextDifferenceButton = CreateDifferenceNavigationButton(
                forward: true,
                toolTip: "Zum nächsten Unterschied");

            // This button switches the yellow display of ignored differences on and off; its look
            // is updated in its Click handler below.
            var showUnimportant = new Button
            {
                Content = "Unwichtige anzeigen",
                ToolTip = "Ignorierte Unterschiede gelb einblenden",
                Margin = new Thickness(12, 0, 8, 0),
                Padding = new Thickness(10, 4, 10, 4)
            };

            Grid.SetColumn(previousDifferenceButton, 1);
            Grid.SetColumn(nextDifferenceButton, 2);
            Grid.SetColumn(showUnimportant, 3);

            toolbar.Children.Add(previousDifferenceButton);
            toolbar.Children.Add(nextDifferenceButton);
            toolbar.Children.Add(showUnimportant);

            var swapButton = new Button
            {
                Content = "⇄  Seiten tauschen",
                ToolTip = "Linkes und rechtes NC-Programm vertauschen",
                Padding = new Thickness(10, 4, 10, 4)
            };
            Grid.SetColumn(swapButton, 4);
            toolbar.Children.Add(swapButton);
            context.showUnimportant = showUnimportant;

            previousDifferenceButton.Click += context.PreviousDiffButton_Click;
            nextDifferenceButton.Click += context.NextDiffButton_Click;

            // The block arrows, and the selection arrow that replaces them while text is selected.
            context.refreshMergeButtons = context.DrawMergeButtons;
            context.refreshAllMergeControls = context.UpdateSelectionMergeArrow;

            // Scrolling, selection and resize can fire many times per frame; the context folds
            // them into one refresh queued at render priority.
            leftEditor.TextArea.TextView.ScrollOffsetChanged += context.OnMergeLayoutChanged;
            rightEditor.TextArea.TextView.ScrollOffsetChanged += context.OnMergeLayoutChanged;
            leftEditor.TextArea.SelectionChanged += context.OnMergeLayoutChanged;
            rightEditor.TextArea.SelectionChanged += context.OnMergeLayoutChanged;
            mergeCanvas.SizeChanged += context.OnMergeLayoutSizeChanged;
            // ToggleUnimportant_Click runs first, so unimportantVisible already holds the new
            // state when the button's brushes and tooltip are chosen. FindResource throws if a
            // named brush is missing from the resources.
            showUnimportant.Click += (sender, e) =>
            {
                context.ToggleUnimportant_Click(sender, e);
                showUnimportant.Background = context.unimportantVisible
                    ? (Brush)FindResource("AccentSoftBrush")
                    : new SolidColorBrush(Color.FromRgb(241, 242, 244));
                showUnimportant.BorderBrush = context.unimportantVisible
                    ? (Brush)FindResource("AccentBrush")
                    : (Brush)FindResource("DarkBorderBrush");
                showUnimportant.ToolTip = context.unimportantVisible
                    ? "Unwichtige Unterschiede ausblenden"
                    : "Unwichtige Unterschiede anzeigen, z. B. Kommentare, Leerzeichen oder Vorzeichen";
            };

            // These delegates let window-level refresh, undo and redo commands act on the
            // comparison through the CompareTab.
            comparison.RefreshDisplay = context.RefreshDisplay;
            comparison.CanUndo = context.CanUndoComparison;
            comparison.CanRedo = context.CanRedoComparison;
            comparison.Undo = context.UndoComparison;
            comparison.Redo = context.RedoComparison;

            // The first refresh runs before the tab shows this layout; the layout replaces the
            // loading view only further down.
            context.RefreshDisplay();

            // Swapping is wired after the first refresh, so the handler always acts on a filled
            // display.
            swapButton.Click += context.SwapSides_Click;

            // Statusbar am oberen Rand des Vergleichs-Tabs
            var compareStatusBar = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(244, 246, 249)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(213, 224, 230)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 7, 12, 7),
                Child = toolbar
            };
            // The status bar is docked at the top, and the grid, added last, fills the rest
            // because a DockPanel's last child fills the remaining space by default.
            DockPanel.SetDock(compareStatusBar, Dock.Top);

            var compareDockPanel = new DockPanel();
            compareDockPanel.Children.Add(compareStatusBar);
            compareDockPanel.Children.Add(grid);
            // The print job is built by the context from the comparison's current state.
            comparison.CreatePrintJob = context.CreatePrintJob;

            // A change by another program asks whether to reload that side; the monitors are
            // switched with the tab's selection and acknowledge the comparison's own saves.
            context.leftMonitor = new ExternalFileMonitor(fileNames[0], context.ReloadLeftFile);
            context.rightMonitor = new ExternalFileMonitor(fileNames[1], context.ReloadRightFile);

            // Adding the monitors to the comparison's list is what lets the tab switch them on and
            // off with its selection.
            comparison.ExternalFileMonitors.Add(context.leftMonitor);
            comparison.ExternalFileMonitors.Add(context.rightMonitor);

            // Replacing the content discards the loading previews. The header is built again for
            // the completed comparison.
            tab.Content = compareDockPanel;
            tab.Header = CreateComparisonHeader(comparison);
            // The pair is recorded in the recent items only after the comparison was built, in the
            // possibly reordered sequence, so a failed load leaves the list unchanged.
            AddRecentComparison(fileNames[0], fileNames[1]);
            UpdateWindowState();
        }
        catch (Exception ex)
        {
            // If the tab was closed in the meantime, the error is dropped. Otherwise the message
            // replaces whatever content the tab has.
            if (DocumentsTab.Items.Contains(tab))
                tab.Content = CreateComparisonErrorContent(ex.Message);
        }
    }

    /// <summary>
    /// Builds the loading view: an indeterminate progress bar with the status text above two
    /// read-only previews. A 5-pixel GridSplitter separates the previews, and their scrolling is
    /// synchronized. The previews start empty; OpenComparison fills them through the out
    /// parameters.
    /// </summary>
    private FrameworkElement CreateLoadingComparisonContent(
        string leftFileName,
        string rightFileName,
        out TextEditor leftPreview,
        out TextEditor rightPreview,
        out TextBlock statusText)
    {
        leftPreview = CreatePreviewEditor();
        rightPreview = CreatePreviewEditor();
        SynchronizeScrolling(leftPreview, rightPreview);

        var loadingToolbar = new DockPanel();

        var loadingStatusPanel = new StackPanel { Orientation = Orientation.Horizontal };

        loadingStatusPanel.Children.Add(new ProgressBar
        {
            Width = 90,
            Height = 5,
            IsIndeterminate = true,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        statusText = new TextBlock
        {
            Text = "Dateien werden geladen …",
            Foreground = (Brush)FindResource("TextSecondary"),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };

        loadingStatusPanel.Children.Add(statusText);

        var loadingStatusBar = new Border
        {
            Background = (Brush)FindResource("SurfaceAlt"),
            BorderBrush = (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 9, 12, 9),
            Child = loadingStatusPanel
        };

        DockPanel.SetDock(loadingStatusBar, Dock.Top);
        loadingToolbar.Children.Add(loadingStatusBar);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var leftPanel = CreatePreviewPanel(leftFileName, leftPreview);
        var rightPanel = CreatePreviewPanel(rightFileName, rightPreview);

        var splitter = new GridSplitter
        {
            Width = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = (Brush)FindResource("BorderBrush")
        };

        Grid.SetColumn(leftPanel, 0);
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(rightPanel, 2);

        grid.Children.Add(leftPanel);
        grid.Children.Add(splitter);
        grid.Children.Add(rightPanel);

        loadingToolbar.Children.Add(grid);

        return loadingToolbar;
    }

    /// <summary>
    /// Uses the user's font settings and NC highlighting like the real editors, but is read-only.
    /// Each preview gets its own highlighting transformer.
    /// </summary>
    private TextEditor CreatePreviewEditor()
    {
        return new TextEditor
        {
            FontFamily = new FontFamily(_settings.FontFamily),
            FontSize = _settings.FontSize,
            ShowLineNumbers = true,
            IsReadOnly = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Options = { ShowColumnRuler = false },
            TextArea = { TextView = { LineTransformers = { new NcHighlightingTransformer(_settings) } } }
        };
    }

    /// <summary>
    /// The file name header is docked at the top, and the editor fills the rest of the bordered
    /// panel.
    /// </summary>
    private static Border CreatePreviewPanel(string fileName, TextEditor editor)
    {
        var panel = new DockPanel();

        var header = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(238, 242, 246)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(213, 224, 230)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 9, 12, 9),
            Child = new TextBlock
            {
                Text = fileName,
                FontWeight = FontWeights.SemiBold
            }
        };

        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        panel.Children.Add(editor);

        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(213, 224, 230)),
            BorderThickness = new Thickness(1),
            Child = panel
        };
    }

    /// <summary>
    /// The message is centered and wraps within 560 pixels, so long exception texts stay readable.
    /// </summary>
    private FrameworkElement CreateComparisonErrorContent(string message)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 560
        };

        panel.Children.Add(new TextBlock
        {
            Text = "Vergleich konnte nicht erstellt werden",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        panel.Children.Add(new TextBlock
        {
            Text = message,
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = (Brush)FindResource("TextSecondary"),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        });

        return panel;
    }

    /// <summary>
    /// A row is unimportant when both sides normalize to the same string under ordinal comparison.
    /// Rows that are already equal also pass this test, so CreateDisplayInfo checks the kind first.
    /// With ignoreWhitespace false, a difference in spacing alone still counts.
    /// </summary>
    private static bool IsUnimportantDifference(DiffRow row, bool ignoreWhitespace, bool ignoreComments, bool ignorePositiveSigns)
    {
        var left = NormalizeForComparison(row.Left, ignoreWhitespace, ignoreComments, ignorePositiveSigns);
        var right = NormalizeForComparison(row.Right, ignoreWhitespace, ignoreComments, ignorePositiveSigns);
        return string.Equals(left, right, StringComparison.Ordinal);
    }

    /// <summary>
    /// Maps a row's original kind to what is shown. Equal always stays Equal with an empty range,
    /// and a real difference keeps its kind and range. An unimportant difference is hidden as Equal
    /// with range 0, 0 unless showUnimportant is set; then it becomes Unimportant with its original
    /// range. For example, a Changed row that is unimportant shows as Equal while the toggle is
    /// off.
    /// </summary>
    private static DiffLineInfo CreateDisplayInfo(
        DiffKind originalKind,
        int diffStart,
        int diffLength,
        bool isUnimportant,
        bool showUnimportant)
    {
        if (originalKind == DiffKind.Equal)
            return new DiffLineInfo(DiffKind.Equal, 0, 0);

        if (!isUnimportant)
            return new DiffLineInfo(originalKind, diffStart, diffLength);

        return !showUnimportant
            ? new DiffLineInfo(DiffKind.Equal, 0, 0)
            : new DiffLineInfo(DiffKind.Unimportant, diffStart, diffLength);
    }

    /// <summary>
    /// Normalisiert eine einzelne NC-Zeile für die Entscheidung, ob ein Unterschied
    /// lediglich durch Leerzeichen, Kommentare, Tab-Ausrichtung oder Vorzeichen entsteht.
    /// Block-/Zeilennummern werden vor dem Tokenisieren entfernt, damit eine reine
    /// Umnummerierung nicht als Änderung erscheint.
    /// </summary>
    private static string NormalizeForComparison(
        string text,
        bool ignoreWhitespace,
        bool ignoreComments,
        bool ignorePositiveSigns)
    {
        // Null text is treated as an empty string, so it normalizes like an empty line.
        var normalized = text ?? string.Empty;

        // Block-/Zeilennummer am Zeilenanfang wird beim Vergleich ignoriert.
        normalized = ComparisonBlockNumberRegex.Replace(normalized, string.Empty);

        // Comments are removed before signs and whitespace are handled, so anything inside a
        // comment disappears with it. TrimEnd drops the spaces that stood before the comment,
        // which matters when whitespace is not ignored.
        if (ignoreComments)
            normalized = ComparisonCommentRegex.Replace(normalized, string.Empty).TrimEnd();

        if (ignorePositiveSigns)
            normalized = ComparisonPositiveSignRegex.Replace(normalized, string.Empty);

        // Whitespace removal runs last, so it also removes spaces left behind by the earlier
        // replacements.
        if (ignoreWhitespace)
            normalized = ComparisonWhitespaceRegex.Replace(normalized, string.Empty);

        return normalized;
    }
}
