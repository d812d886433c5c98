/*
 * Builds the channel viewer, a tab with one to four NC editors side by side, and keeps the home
 * panel's list of recent files, comparisons and channel viewers. The editors' texts come either
 * from one to four files or from a single file cut into channels by the separators of a saved sync
 * scenario. OpenChannelViewer shows a placeholder tab at once, reads the files on background
 * threads, then builds the editors, file monitors and scenario toolbar and hooks them to a
 * ChannelViewerContext that holds the shared per-viewer state. That context ends a synchronized
 * view and reloads channels whose files another program changed, and each opened viewer is
 * recorded as a recent entry with its scenario.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NcCodeEditor.Models;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Win32;
using NcCodeEditor.Comparison;
using NcCodeEditor.Services;

namespace NcCodeEditor;

public partial class MainWindow
{
    /// <summary>
    /// Records the viewer's files and chosen scenario as a recent entry, then saves the settings
    /// and rebuilds the list so the new entry shows at once.
    /// </summary>
    private void AddRecentChannelViewer(IEnumerable<string> fileNames, Guid? channelSyncScenarioId)
    {
        RecentItemsService.AddChannelViewer(_settings, fileNames, channelSyncScenarioId);
        SaveRecentItems();
    }

    /// <summary>
    /// Saves the whole settings object, not just the recent items, and then redraws the list so the
    /// panel always matches what was saved.
    /// </summary>
    private void SaveRecentItems()
    {
        SettingsService.Save(_settings);
        RefreshRecentItems();
    }

    private void RefreshRecentItems()
    {
        // The list is rebuilt from scratch on every call, so old entries are dropped before the
        // new ones are added.
        RecentItemsPanel.Children.Clear();
        if (_settings.RecentItems.Count == 0)
        {
            RecentItemsPanel.Children.Add(new TextBlock
            {
                Text = "Noch keine zuletzt geöffneten Dateien oder Vergleiche.",
                Foreground = (Brush)FindResource("TextSecondary"),
                Margin = new Thickness(0, 3, 0, 3)
            });
            return;
        }
        // At most the first 100 entries are shown; any further entries stay in the settings but
        // get no button.
        foreach (var item in _settings.RecentItems.Take(100))
        {
            // A Comparison entry without a second path and a ChannelViewer entry without paths are
            // both shown as a plain file built from Path1.
            var isComparison = item.Kind == "Comparison" && !string.IsNullOrEmpty(item.Path2);
            var isChannelViewer = item.Kind == "ChannelViewer" && item.Paths is { Count: >= 1 };
            // For example, a viewer over a.nc and b.nc gets the title "a.nc  |  b.nc", and a
            // comparison of the same files gets "a.nc  ⇄  b.nc".
            var title = isChannelViewer ? string.Join("  |  ", item.Paths!.Select(Path.GetFileName)) : isComparison ? Path.GetFileName(item.Path1) + "  ⇄  " + Path.GetFileName(item.Path2!) : Path.GetFileName(item.Path1);
            var pathsToolTip = isChannelViewer ? string.Join(Environment.NewLine, item.Paths!) : isComparison ? item.Path1 + "\n" + item.Path2 : item.Path1;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock { Text = isChannelViewer ? "▥" : isComparison ? "⇄" : "NC", Foreground = (Brush)FindResource("Accent"), FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            var textPanel = new StackPanel();
            textPanel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            textPanel.Children.Add(new TextBlock { Text = isChannelViewer ? $"Channel Viewer mit {item.Paths!.Count} Kanälen" : isComparison ? "Programmvergleich" : item.Path1, Foreground = (Brush)FindResource("TextSecondary"), FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);
            // The right padding of 48 keeps the title clear of the delete button, which lies over
            // the right edge of this button in the same grid cell.
            var button = new Button { Content = grid, ToolTip = pathsToolTip, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 2, 0, 2), Padding = new Thickness(10, 7, 48, 7) };
            // Each foreach pass has its own item variable, so every button opens its own entry.
            button.Click += (_, _) => OpenRecentItem(item);
            var deleteIcon = new Viewbox
            {
                Width = 16,
                Height = 16,
                Child = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M 5,7 L 6,21 L 18,21 L 19,7 M 3,5 L 21,5 M 9,5 L 9,2 L 15,2 L 15,5 M 10,9 L 10,18 M 14,9 L 14,18"),
                    Fill = Brushes.Transparent,
                    Stroke = new SolidColorBrush(Color.FromRgb(198, 40, 40)),
                    StrokeThickness = 1.8,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Stretch = System.Windows.Media.Stretch.Uniform
                }
            };
            var deleteButton = new Button
            {
                Content = deleteIcon,
                ToolTip = "Aus Schnellzugriff entfernen",
                Width = 34,
                Height = 30,
                Padding = new Thickness(7),
                Margin = new Thickness(0, 0, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                BorderThickness = new Thickness(0),
                Background = (Brush)FindResource("Surface")
            };
            // The delete button is a sibling of the entry button, not a child of it, and sits on
            // top of it in the container grid.
            deleteButton.Click += (_, e) =>
            {
                // Marks the routed click as handled so the item's parent elements do not also
                // receive it.
                e.Handled = true;
                // Removing and saving rebuilds the whole panel, which also discards this button.
                RecentItemsService.Remove(_settings, item);
                SaveRecentItems();
            };
            var itemContainer = new Grid();
            itemContainer.Children.Add(button);
            itemContainer.Children.Add(deleteButton);
            // The delete button shows only while the pointer is over the entry.
            itemContainer.MouseEnter += (_, _) => deleteButton.Visibility = Visibility.Visible;
            itemContainer.MouseLeave += (_, _) => deleteButton.Visibility = Visibility.Collapsed;
            RecentItemsPanel.Children.Add(itemContainer);
        }
    }

    /// <summary>
    /// Checks that every file of the entry still exists, drops the entry if any is gone, and
    /// otherwise opens it in the matching view.
    /// </summary>
    private void OpenRecentItem(RecentItem item)
    {
        // Only ChannelViewer entries supply a path list; for other kinds paths stays null and the
        // list check below is skipped.
        var paths = item.Kind == "ChannelViewer" ? item.Paths : null;
        // Path1 is checked for every kind, including channel viewers, so a channel viewer whose
        // Path1 is missing also counts as moved or deleted.
        if (!File.Exists(item.Path1) || (item.Kind == "Comparison" && (string.IsNullOrEmpty(item.Path2) || !File.Exists(item.Path2))) || paths?.Any(path => !File.Exists(path)) == true)
        {
            MessageBox.Show(this, "Mindestens eine Datei wurde verschoben oder gelöscht.", "Datei nicht gefunden", MessageBoxButton.OK, MessageBoxImage.Information);
            RecentItemsService.Remove(_settings, item);
            SaveRecentItems();
            return;
        }
        // A channel viewer entry with more than four paths fails the range check and falls through
        // to opening Path1 as a single document.
        if (item.Kind == "Comparison" && item.Path2 != null)
            OpenComparison([item.Path1, item.Path2]);
        else if (paths != null && paths.Count is >= 1 and <= 4)
            OpenChannelViewer(paths.ToArray(), item.ChannelSyncScenarioId);
        else
            OpenDocumentFile(item.Path1);
    }

    /// <summary>
    /// Opens a channel viewer tab, either from a file dialog or from given paths such as a recent
    /// entry; preferredScenarioId picks the scenario tried first and selected first.
    /// </summary>
    private async void OpenChannelViewer(string[]? predefinedFiles = null, Guid? preferredScenarioId = null)
    {
        string[] fileNames;
        if (predefinedFiles == null)
        {
            var dialog = new OpenFileDialog
            {
                Title = "1 bis 4 NC-Programme für den Channel Viewer auswählen",
                Multiselect = true,
                Filter = "NC-Dateien|*.nc;*.tap;*.cnc;*.gcode;*.mpf;*.spf;*.dnc;*.prg;*.h|HEIDENHAIN-Dateien|*.h|Textdateien|*.txt|Alle Dateien|*.*"
            };
            if (dialog.ShowDialog(this) != true) return;
            fileNames = dialog.FileNames;
        }
        else
        {
            fileNames = predefinedFiles;
        }
        // The one-to-four limit applies both to files picked in the dialog and to files passed in.
        if (fileNames.Length is < 1 or > 4)
        {
            MessageBox.Show(this, "Bitte mindestens eine und höchstens vier NC-Dateien auswählen.", "Channel Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The tab is added and selected with a loading text before any file is read, so the window
        // responds while the files load.
        var channelViewer = new ChannelViewerTab { DisplayName = $"Channel Viewer ({fileNames.Length} Kanäle)" };
        var loading = new TextBlock
        {
            Text = $"{fileNames.Length} Programme werden geladen …",
            FontSize = 16,
            Foreground = (Brush)FindResource("TextSecondary"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var tab = new TabItem { Content = loading, Tag = channelViewer };
        // The viewer keeps a reference to its tab so later code can select it and replace its
        // header.
        channelViewer.Tab = tab;
        tab.Header = CreateChannelViewerHeader(channelViewer);
        DocumentsTab.Items.Add(tab);
        EnsureHomeTab();
        DocumentsTab.SelectedItem = tab;
        UpdateWindowState();
        try
        {
            // Each file is read on a thread-pool task; Task.WhenAll returns the texts in the same
            // order as fileNames, and a failed read throws into the catch below.
            var sourceTexts = await Task.WhenAll(fileNames.Select(fileName => Task.Run(() => NcFileService.ReadText(fileName))));
            // Falls der neue Tab vor dem Abschluss des Ladevorgangs geschlossen wurde,
            // darf der asynchrone Fortsetzungscode ihn nicht wieder anzeigen.
            if (!DocumentsTab.Items.Contains(tab)) return;
            var channelFilePaths = fileNames.ToArray();
            var channelLabels = fileNames.Select(path => Path.GetFileName(path) ?? path).ToArray();
            bool splitSingleFile = false;
            string? splitSeparators = null;
            // A single file is split into channels; the preferred scenario is tried first, and the
            // other scenarios follow in their stored order.
            if (fileNames.Length == 1)
            {
                // Ordering by the bool puts the matching scenario first, and the stable sort keeps
                // the rest in place. The split is tried lazily, scenario by scenario, and stops at
                // the first one that succeeds.
                var candidate = _settings.ChannelSyncScenarios
                    .OrderByDescending(scenario => scenario.Id == preferredScenarioId)
                    .ToList()
                    .Select(scenario =>
                    {
                        var success = ChannelFileSplitService.TrySplit(sourceTexts[0], scenario.ChannelSeparators, out var channels);
                        return new { Scenario = scenario, Success = success, Channels = channels };
                    })
                    .FirstOrDefault(candidate => candidate.Success);
                // If no scenario splits the file, the exception is caught below and its message is
                // shown in the tab.
                if (candidate == null)
                    throw new InvalidOperationException("In der Datei wurden keine 2 bis 4 konfigurierten Kanaltrenner gefunden. Hinterlegen Sie die Trenner zuerst in den Channel-Viewer-Einstellungen, zum Beispiel $1; $2; $3; $4.");
                splitSingleFile = true;
                splitSeparators = candidate.Scenario.ChannelSeparators;
                // The scenario that worked becomes the preferred one, so the toolbar later selects
                // it and the recent entry records it.
                preferredScenarioId = candidate.Scenario.Id;
                sourceTexts = candidate.Channels!.Select(channel => channel.Text).ToArray();
                // Every channel of a split file points to the same file, so saving or watching any
                // channel refers to that file.
                channelFilePaths = Enumerable.Repeat(fileNames[0], sourceTexts.Length).ToArray();
                // A scenario names no channels, so they are labelled "Kanal n", counted from 1.
                channelLabels = candidate.Channels!.Select((channel, index) => $"Kanal {index + 1}").ToArray();
                // The header built earlier counted one file; now it is rebuilt with the real
                // channel count.
                channelViewer.DisplayName = $"Channel Viewer ({sourceTexts.Length} Kanäle)";
                tab.Header = CreateChannelViewerHeader(channelViewer);
            }
            // A separate copy of the loaded texts serves as each channel's saved state for dirty
            // tracking.
            var savedChannelTexts = sourceTexts.ToList();
            var editors = new List<(TextEditor Editor, NcHighlightingTransformer Highlighter)>();
            // There is one slot per channel, but for a split file only slot 0 is filled in the
            // loop further down.
            var channelMonitors = new ExternalFileMonitor?[sourceTexts.Length];
            // The viewer's state and work (saving, synchronizing, reloading) live in these
            // contexts; the controls below are hooked to their members.
            var viewerContext = new ChannelViewerContext
            {
                tabContext = new ChannelViewerTabContext { owner = this, channelViewer = channelViewer, fileNames = fileNames },
                editors = editors,
                savedChannelTexts = savedChannelTexts,
                channelFilePaths = channelFilePaths,
                channelLabels = channelLabels,
                channelMonitors = channelMonitors,
                splitSingleFile = splitSingleFile,
                splitSeparators = splitSeparators
            };
            var grid = new Grid();
            // Channel i goes into column 2i, and the splitter before it into column 2i-1. For
            // three channels, the editors take columns 0, 2 and 4 and the splitters take 1 and 3.
            for (int channelIndex = 0; channelIndex < sourceTexts.Length; channelIndex++)
            {
                if (channelIndex > 0)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
                    var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = (Brush)FindResource("BorderBrush"), ShowsPreview = true };
                    Grid.SetColumn(splitter, channelIndex * 2 - 1);
                    grid.Children.Add(splitter);
                }
                // Editor columns share the width equally and never shrink below 180 pixels.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 180 });
                var editor = CreateChannelEditor(sourceTexts[channelIndex], out var highlighter);
                var editorContext = new ChannelEditorContext { editor = editor, channelIndex = channelIndex, filePath = channelFilePaths[channelIndex], viewer = viewerContext };
                // Focus decides which editor Undo and Redo act on; an edit updates the channel's
                // dirty mark against its saved text.
                editor.GotKeyboardFocus += editorContext.Editor_GotKeyboardFocus;
                editor.TextChanged += editorContext.Editor_TextChanged;
                editors.Add((editor, highlighter));
                // The panel's save action is this channel's SaveChannel, so each panel saves only
                // its own channel.
                var panel = CreateComparePanel(channelLabels[channelIndex], editor, editorContext.SaveChannel, null, null, channelFilePaths[channelIndex]);
                // For a split file the tooltip names the file and the channel, for example the
                // path followed by "(Kanal 2)".
                panel.ToolTip = splitSingleFile ? fileNames[0] + " (" + channelLabels[channelIndex] + ")" : channelFilePaths[channelIndex];
                Grid.SetColumn(panel, channelIndex * 2);
                grid.Children.Add(panel);
            }
            channelViewer.Editors = editors.Select(item => item.Editor).ToList();
            // Undo counts as available if any channel's editor can undo, and the same holds for
            // Redo below.
            channelViewer.CanUndo = () => editors.Any(item => item.Editor.CanUndo);
            channelViewer.CanRedo = () => editors.Any(item => item.Editor.CanRedo);
            channelViewer.Undo = () =>
            {
                // Undo and Redo act on the last focused editor, or on the first channel's editor
                // until one has had focus.
                var target = viewerContext.lastActiveChannelEditor ?? editors[0].Editor;
                target.Undo();
            };
            channelViewer.Redo = () =>
            {
                var target = viewerContext.lastActiveChannelEditor ?? editors[0].Editor;
                target.Redo();
            };
            // The box shows each scenario's Name property.
            var scenarioBox = new ComboBox { Width = 250, DisplayMemberPath = nameof(ChannelSyncScenario.Name), VerticalContentAlignment = VerticalAlignment.Center };
            var scenarioDetails = new TextBlock { Margin = new Thickness(14, 0, 0, 0), Foreground = (Brush)FindResource("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var synchronizeButton = new Button { Content = "Synchronisieren", Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(13, 6, 13, 6) };
            // The context keeps the toolbar controls so that selecting a scenario and
            // synchronizing can update them.
            viewerContext.scenarioBox = scenarioBox;
            viewerContext.scenarioDetails = scenarioDetails;
            viewerContext.synchronizeButton = synchronizeButton;
            // A split file has one real file on disk, so only one monitor is created for it, not
            // one per channel; a change asks whether to reload that file.
            for (int index = 0; index < (splitSingleFile ? 1 : channelFilePaths.Length); index++)
            {
                // Each monitor reports changes with its channel index, which is then passed on to
                // the viewer context's channel action.
                channelMonitors[index] = new ExternalFileMonitor(channelFilePaths[index], new ChannelActionContext { channelIndex = index, viewer = viewerContext }.InvokeChannelAction);
                channelViewer.ExternalFileMonitors.Add(channelMonitors[index]!);
            }
            // Saving all channels goes through the context, which holds the saved texts and paths.
            channelViewer.SaveAll = viewerContext.SaveAllChannels;
            scenarioBox.SelectionChanged += viewerContext.ScenarioBox_SelectionChanged;
            // The first selection during setup is not recorded as a recent entry; the entry is
            // added once below.
            viewerContext.suppressScenarioSave = true;
            // Fills the box and selects the preferred scenario; because suppressScenarioSave is
            // set at this point, that first selection is not stored as a recent entry.
            viewerContext.ReloadScenarios(preferredScenarioId);
            viewerContext.suppressScenarioSave = false;
            synchronizeButton.Click += viewerContext.SynchronizeButton_Click;
            var toolbar = new Grid();
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition());
            toolbar.Children.Add(new TextBlock { Text = "Synchronisationskonfiguration:", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            Grid.SetColumn(scenarioBox, 1); toolbar.Children.Add(scenarioBox);
            Grid.SetColumn(synchronizeButton, 2); toolbar.Children.Add(synchronizeButton);
            Grid.SetColumn(scenarioDetails, 3); toolbar.Children.Add(scenarioDetails);
            var toolbarBorder = new Border { Background = (Brush)FindResource("SurfaceAlt"), BorderBrush = (Brush)FindResource("BorderBrush"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(12, 9, 12, 9), Child = toolbar };
            DockPanel.SetDock(toolbarBorder, Dock.Top);
            var viewerPanel = new DockPanel();
            viewerPanel.Children.Add(toolbarBorder);
            viewerPanel.Children.Add(grid);
            // Refreshing the display and printing also go through the context, which owns the
            // editors and the settings applied to them.
            channelViewer.RefreshDisplay = viewerContext.ApplyChannelSettings;
            channelViewer.CreatePrintJob = viewerContext.CreatePrintJob;
            tab.Content = viewerPanel;
            // The entry records the original file names, so for a split file it holds the one
            // file, together with the scenario the box ended up selecting, or null if none is
            // selected.
            AddRecentChannelViewer(fileNames, (scenarioBox.SelectedItem as ChannelSyncScenario)?.Id);
        }
        catch (Exception ex)
        {
            // Ein vom Benutzer bewusst geschlossener Ladevorgang darf im
            // Fehlerzweig nicht reaktiviert werden.
            if (!DocumentsTab.Items.Contains(tab)) return;
            // On failure the loading text is replaced by the error message in red.
            tab.Content = new TextBlock { Text = "Channel Viewer konnte nicht geöffnet werden.\n\n" + ex.Message, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40)), FontSize = 15, MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
    }

    /// <summary>
    /// Each channel editor gets its own NC highlighter, added as a line transformer before the
    /// shared editor settings are applied to both.
    /// </summary>
    private TextEditor CreateChannelEditor(string text, out NcHighlightingTransformer highlighter)
    {
        highlighter = new NcHighlightingTransformer(_settings, null);
        var editor = new TextEditor
        {
            Text = text,
            IsReadOnly = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        editor.TextArea.TextView.LineTransformers.Add(highlighter);
        ApplySettings(editor, highlighter);
        // The caret starts at the top of the text.
        editor.CaretOffset = 0;
        return editor;
    }

    /// <summary>
    /// The window, the tab and the opened files of one channel viewer, as ComparisonContext holds
    /// them for a comparison.
    /// </summary>
    private sealed class ChannelViewerTabContext
    {
        public MainWindow owner = null!;
        public ChannelViewerTab channelViewer = null!;
        public string[] fileNames = null!;
    }

    private sealed partial class ChannelViewerContext
    {
        public ChannelViewerTabContext tabContext = null!;
        public List<(TextEditor Editor, NcHighlightingTransformer Highlighter)> editors = null!;
        /// <summary>
        /// Per channel, the text as last loaded or saved; an editor that differs is dirty.
        /// </summary>
        public List<string> savedChannelTexts = null!;
        /// <summary>
        /// Per channel, its file; every channel of a split file holds the same path.
        /// </summary>
        public string[] channelFilePaths = null!;
        /// <summary>
        /// Per channel, its label: the file name, or "Kanal n" for the channels of a split file.
        /// </summary>
        public string[] channelLabels = null!;
        /// <summary>
        /// Per file, its monitor; a split file has only the first.
        /// </summary>
        public ExternalFileMonitor?[] channelMonitors = null!;
        /// <summary>
        /// True when the channels came from splitting a single file, which changes how monitoring
        /// and reloading work.
        /// </summary>
        public bool splitSingleFile;
        /// <summary>
        /// The separators a split file was split with, to split it again on a reload.
        /// </summary>
        public string? splitSeparators;
        public ComboBox scenarioBox = null!;
        public TextBlock scenarioDetails = null!;
        public Button synchronizeButton = null!;
        /// <summary>
        /// While synchronized, the editable texts the aligned ones replaced.
        /// </summary>
        public List<string>? editableTexts;
        /// <summary>
        /// The current synchronization result; EndSynchronization clears it.
        /// </summary>
        public ChannelSynchronizationResult? activeSynchronization;
        /// <summary>
        /// Highlight transformers added to the editors during synchronization; EndSynchronization
        /// removes them from every editor.
        /// </summary>
        public List<SyncLineHighlightingTransformer> syncTransformers = [];
        /// <summary>
        /// Undoes the joint scrolling of the editors; EndSynchronization calls it once and then
        /// clears it.
        /// </summary>
        public Action? stopSynchronizedScrolling;
        public bool synchronizationActive;
        /// <summary>
        /// Set here only around text replacements made by code, so those replacements leave the
        /// dirty marks unchanged.
        /// </summary>
        public bool suppressChannelDirty;
        /// <summary>
        /// Set while the scenario list is filled during setup, so that the first selection is not
        /// stored as a recent entry.
        /// </summary>
        public bool suppressScenarioSave;
        /// <summary>
        /// The editor that Undo and Redo act on; it stays null until one editor has had focus.
        /// </summary>
        public TextEditor? lastActiveChannelEditor;

        /// <summary>
        /// Ends the synchronized view, if one is shown: the editors get their editable texts back
        /// without changing the dirty marks, become editable again and lose the marker highlights
        /// and the joint scrolling.
        /// </summary>
        internal void EndSynchronization()
        {
            // Does nothing when no synchronized view is active, so it can be called before any
            // reload.
            if (!synchronizationActive) return;
            suppressChannelDirty = true;
            for (var index = 0; index < editors.Count; index++)
            {
                var editor = editors[index].Editor;
                // If no editable texts were kept, each editor keeps the text it has now.
                if (editableTexts != null) editor.Text = editableTexts[index];
                editor.IsReadOnly = false;
                // Every sync transformer is removed from every editor; Redraw then repaints the
                // editor without the highlights.
                foreach (var transformer in syncTransformers)
                    editor.TextArea.TextView.LineTransformers.Remove(transformer);
                editor.TextArea.TextView.Redraw();
            }
            suppressChannelDirty = false;
            // The list is cleared only after the loop, because each editor needs the whole list to
            // remove its transformers.
            syncTransformers.Clear();
            stopSynchronizedScrolling?.Invoke();
            stopSynchronizedScrolling = null;
            editableTexts = null;
            activeSynchronization = null;
            synchronizationActive = false;
            synchronizeButton.Content = "Synchronisieren";
            // The details text is refreshed for whichever scenario is selected now.
            ShowScenarioDetails(scenarioBox.SelectedItem as ChannelSyncScenario);
        }

        /// <summary>
        /// Called by the monitor of a channel's file after another program changed it: asks
        /// whether to reload, warning when unsaved edits would be lost, and on yes ends the
        /// synchronized view and loads the file as the channel's text and saved state. A split
        /// file is split again with its separators and reloads every channel. Errors are shown.
        /// </summary>
        internal void ReloadExternallyChangedChannel(int channelIndex)
        {
            var path = channelFilePaths[channelIndex];
            // A split file holds every channel, so all channels are reloaded, for example indices
            // 0, 1 and 2 for three channels; otherwise only the given channel is reloaded.
            var reloaded = splitSingleFile ? Enumerable.Range(0, editors.Count).ToList() : [channelIndex];
            // The viewer's tab is selected first, so the question is asked over the viewer it
            // concerns.
            tabContext.owner.DocumentsTab.SelectedItem = tabContext.channelViewer.Tab;
            // The loss warning is added only if at least one of the channels to be reloaded has
            // unsaved edits.
            var warning = reloaded.Any(tabContext.channelViewer.DirtyChannels.Contains)
                ? "\n\n" + LocalizationService.Text("Nicht gespeicherte Änderungen in diesem Kanal werden beim Neuladen verworfen.")
                : string.Empty;
            // If the user declines, the editors, saved texts and dirty marks all stay as they are.
            if (!tabContext.owner.ConfirmReloadAfterExternalChange(Path.GetFileName(path), warning))
            {
                return;
            }

            try
            {
                var text = NcFileService.ReadText(path);
                IReadOnlyList<SplitChannel> channels = [];
                // The file must split into the same number of channels as there are editors. For
                // example, three editors and a file that now has only two channels raise an error,
                // and since this check comes before EndSynchronization, nothing has changed yet.
                if (splitSingleFile && (!ChannelFileSplitService.TrySplit(text, splitSeparators, out channels) || channels.Count != editors.Count))
                    throw new InvalidOperationException(LocalizationService.Text("Die geänderte Datei lässt sich nicht mehr in dieselben Kanäle aufteilen."));
                // Ending the synchronization first gives the editors back their editable texts,
                // which are then replaced with the reloaded ones.
                EndSynchronization();
                suppressChannelDirty = true;
                foreach (var index in reloaded)
                {
                    // Without a split, the whole file text becomes the channel's text.
                    var channelText = splitSingleFile ? channels[index].Text : text;
                    editors[index].Editor.Text = channelText;
                    savedChannelTexts[index] = channelText;
                    tabContext.channelViewer.DirtyChannels.Remove(index);
                }
                suppressChannelDirty = false;
                // The header is rebuilt after the channels' dirty marks are removed.
                if (tabContext.channelViewer.Tab != null)
                    tabContext.channelViewer.Tab.Header = tabContext.owner.CreateChannelViewerHeader(tabContext.channelViewer);
                tabContext.owner.UpdateWindowState();
            }
            catch (Exception exception)
            {
                // The flag is cleared here as well, in case the exception came while texts were
                // being replaced.
                suppressChannelDirty = false;
                MessageBox.Show(tabContext.owner, exception.Message, LocalizationService.Text("Datei konnte nicht neu geladen werden"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
