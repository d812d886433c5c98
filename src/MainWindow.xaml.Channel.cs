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
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Win32;
using NcCodeEditor.Comparison;
using NcCodeEditor.Services;

namespace NcCodeEditor;

public partial class MainWindow
{
    private void AddRecentChannelViewer(IEnumerable<string> fileNames, Guid? channelSyncScenarioId)
    {
        RecentItemsService.AddChannelViewer(_settings, fileNames, channelSyncScenarioId);
        SaveRecentItems();
    }

    private void SaveRecentItems()
    {
        SettingsService.Save(_settings);
        RefreshRecentItems();
    }

    private void RefreshRecentItems()
    {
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
        // Only the 100 newest entries are shown.
        foreach (var item in _settings.RecentItems.Take(100))
        {
            var isComparison = item.Kind == "Comparison" && !string.IsNullOrEmpty(item.Path2);
            var isChannelViewer = item.Kind == "ChannelViewer" && item.Paths is { Count: >= 1 };
            var title = isChannelViewer ? string.Join("  |  ", item.Paths!.Select(Path.GetFileName)) : isComparison ? Path.GetFileName(item.Path1) + "  ⇄  " + Path.GetFileName(item.Path2!) : Path.GetFileName(item.Path1);
            var safePaths = isChannelViewer ? string.Join(Environment.NewLine, item.Paths!) : isComparison ? item.Path1 + "\n" + item.Path2 : item.Path1;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock { Text = isChannelViewer ? "▥" : isComparison ? "⇄" : "NC", Foreground = (Brush)FindResource("Accent"), FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            var textPanel = new StackPanel();
            textPanel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            textPanel.Children.Add(new TextBlock { Text = isChannelViewer ? $"Channel Viewer mit {item.Paths!.Count} Kanälen" : isComparison ? "Programmvergleich" : item.Path1, Foreground = (Brush)FindResource("TextSecondary"), FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);
            var button = new Button { Content = grid, ToolTip = safePaths, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 2, 0, 2), Padding = new Thickness(10, 7, 48, 7) };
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
            deleteButton.Click += (_, e) =>
            {
                // Handled keeps the click from also opening the entry underneath.
                e.Handled = true;
                RecentItemsService.Remove(_settings, item);
                SaveRecentItems();
            };
            var itemContainer = new Grid();
            itemContainer.Children.Add(button);
            itemContainer.Children.Add(deleteButton);
            itemContainer.MouseEnter += (_, _) => deleteButton.Visibility = Visibility.Visible;
            itemContainer.MouseLeave += (_, _) => deleteButton.Visibility = Visibility.Collapsed;
            RecentItemsPanel.Children.Add(itemContainer);
        }
    }

    private void OpenRecentItem(RecentItem item)
    {
        var paths = item.Kind == "ChannelViewer" ? item.Paths : null;
        // Any missing file removes the entry from the list instead of opening it.
        if (!File.Exists(item.Path1) || (item.Kind == "Comparison" && (string.IsNullOrEmpty(item.Path2) || !File.Exists(item.Path2))) || paths?.Any(path => !File.Exists(path)) == true)
        {
            MessageBox.Show(this, "Mindestens eine Datei wurde verschoben oder gelöscht.", "Datei nicht gefunden", MessageBoxButton.OK, MessageBoxImage.Information);
            RecentItemsService.Remove(_settings, item);
            SaveRecentItems();
            return;
        }
        if (item.Kind == "Comparison" && item.Path2 != null)
            OpenComparison([item.Path1, item.Path2]);
        else if (paths != null && paths.Count is >= 1 and <= 4)
            OpenChannelViewer(paths.ToArray(), item.ChannelSyncScenarioId);
        else
            OpenDocumentFile(item.Path1);
    }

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
        // Accepts 1 to 4 files; a single file is later split into channels at its separators.
        if (fileNames.Length is < 1 or > 4)
        {
            MessageBox.Show(this, "Bitte mindestens eine und höchstens vier NC-Dateien auswählen.", "Channel Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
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
        channelViewer.Tab = tab;
        tab.Header = CreateChannelViewerHeader(channelViewer);
        DocumentsTab.Items.Add(tab);
        EnsureHomeTab();
        DocumentsTab.SelectedItem = tab;
        UpdateWindowState();
        try
        {
            // All files are read in parallel off the UI thread, and the results keep the order of
            // fileNames.
            var sourceTexts = await Task.WhenAll(fileNames.Select(fileName => Task.Run(() => NcFileService.ReadText(fileName))));
            // Falls der neue Tab vor dem Abschluss des Ladevorgangs geschlossen wurde,
            // darf der asynchrone Fortsetzungscode ihn nicht wieder anzeigen.
            if (!DocumentsTab.Items.Contains(tab)) return;
            var channelFilePaths = fileNames.ToArray();
            var channelLabels = fileNames.Select(path => Path.GetFileName(path) ?? path).ToArray();
            bool splitSingleFile = false;
            IReadOnlyList<string?>? splitSeparators = null;
            if (fileNames.Length == 1)
            {
                // The preferred scenario is tried first; ToList fixes the order before each
                // scenario tries to split the text, and the first split that succeeds wins.
                var candidate = _settings.ChannelSyncScenarios
                    .OrderByDescending(scenario => scenario.Id == preferredScenarioId)
                    .ToList()
                    .Select(scenario =>
                    {
                        var channels = ChannelSyncService.SplitChannels(sourceTexts[0], scenario);
                        return new { Scenario = scenario, Success = channels != null, Channels = channels };
                    })
                    .FirstOrDefault(candidate => candidate.Success);
                // A single file with no matching separator scenario cannot be shown as channels
                // and goes to the error display in the tab.
                if (candidate == null)
                    throw new InvalidOperationException("In der Datei wurden keine 2 bis 4 konfigurierten Kanaltrenner gefunden. Hinterlegen Sie die Trenner zuerst in den Channel-Viewer-Einstellungen, zum Beispiel $1; $2; $3; $4.");
                splitSingleFile = true;
                splitSeparators = candidate.Scenario.ChannelSeparators;
                // The scenario that split the file becomes the preferred one, so the combo box
                // selects it later.
                preferredScenarioId = candidate.Scenario.Id;
                sourceTexts = candidate.Channels!.Select(channel => channel.Text).ToArray();
                // Every channel of a split file points to the same path.
                channelFilePaths = Enumerable.Repeat(fileNames[0], sourceTexts.Length).ToArray();
                // Channel names come from the scenario; an empty or missing name falls back to
                // "Kanal n" counted from 1.
                channelLabels = candidate.Channels!.Select((channel, index) => _settings.ChannelSyncScenarios.FirstOrDefault(s => s.Id == preferredScenarioId)?.ChannelNames.ElementAtOrDefault(index)?.Name is { Length: > 0 } name ? name : $"Kanal {index + 1}").ToArray();
                channelViewer.DisplayName = $"Channel Viewer ({sourceTexts.Length} Kanäle)";
                tab.Header = CreateChannelViewerHeader(channelViewer);
            }
            var savedChannelTexts = sourceTexts.ToList();
            var editors = new List<(TextEditor Editor, NcHighlightingTransformer Highlighter)>();
            bool synchronizationActive = false;
            bool suppressChannelDirty = false;
            ICSharpCode.AvalonEdit.TextEditor? lastActiveChannelEditor = null;
            var channelMonitors = new ExternalFileMonitor?[sourceTexts.Length];
            var grid = new Grid();
            for (int channelIndex = 0; channelIndex < sourceTexts.Length; channelIndex++)
            {
                if (channelIndex > 0)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
                    var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = (Brush)FindResource("BorderBrush"), ShowsPreview = true };
                    // Splitters use the odd columns and editors the even ones: channel i sits in
                    // column 2i, and the splitter before it in 2i-1.
                    Grid.SetColumn(splitter, channelIndex * 2 - 1);
                    grid.Children.Add(splitter);
                }
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 180 });
                int capturedChannelIndex = channelIndex;
                var editor = CreateChannelEditor(sourceTexts[capturedChannelIndex], out var highlighter);
                editor.GotKeyboardFocus += (_, _) =>
                {
                    // Focus moves caused by synchronization do not change which editor Undo and
                    // Redo act on.
                    if (!synchronizationActive)
                        lastActiveChannelEditor = editor;
                };
                editor.TextChanged += (_, _) =>
                {
                    // The dirty flag is recomputed per channel, so it reflects only the channel
                    // edited most recently.
                    if (!suppressChannelDirty && capturedChannelIndex < savedChannelTexts.Count)
                        channelViewer.HasUnsavedChanges = !string.Equals(editor.Text, savedChannelTexts[capturedChannelIndex], StringComparison.Ordinal);
                };
                editors.Add((editor, highlighter));
                string? channelFilePath = channelFilePaths[capturedChannelIndex];
                var panel = CreateComparePanel(channelLabels[capturedChannelIndex], editor, () =>
                {
                    string pendingPath = channelFilePath ?? channelViewer.NcFile?.FilePath ?? "";
                    string pendingText = editor.Text;
                    // A detached document tab opens only if no other tab already holds the same
                    // text with the same path (path case ignored).
                    if (!DocumentsTab.Items.OfType<TabItem>().Any(t => t != channelViewer.Tab && t.Tag is ChannelViewerTab cv && (cv.SourceText ?? "") == pendingText && string.Equals(cv.NcFile?.FilePath ?? "", pendingPath, StringComparison.OrdinalIgnoreCase)))
                        AddDocumentTab(new NcFile(pendingPath, pendingText), forceUndefinedName: true, insertAfter: channelViewer.Tab);
                }, null, null, channelFilePath);
                panel.ToolTip = splitSingleFile ? fileNames[0] + " (" + channelLabels[capturedChannelIndex] + ")" : channelFilePaths[capturedChannelIndex];
                Grid.SetColumn(panel, channelIndex * 2);
                grid.Children.Add(panel);
            }
            channelViewer.Editors = editors.Select(item => item.Editor).ToList();
            channelViewer.CanUndo = () => editors.Any(item => item.Editor.CanUndo);
            channelViewer.CanRedo = () => editors.Any(item => item.Editor.CanRedo);
            channelViewer.Undo = () =>
            {
                // Without a focused channel yet, Undo and Redo act on the first editor.
                var target = lastActiveChannelEditor ?? editors[0].Editor;
                target.Undo();
            };
            channelViewer.Redo = () =>
            {
                var target = lastActiveChannelEditor ?? editors[0].Editor;
                target.Redo();
            };
            var scenarioBox = new ComboBox { Width = 250, DisplayMemberPath = nameof(ChannelSyncScenario.Name), VerticalContentAlignment = VerticalAlignment.Center };
            var scenarioDetails = new TextBlock { Margin = new Thickness(14, 0, 0, 0), Foreground = (Brush)FindResource("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var synchronizeButton = new Button { Content = "Synchronisieren", Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(13, 6, 13, 6) };
            bool suppressScenarioSave = true;
            List<string>? editableTexts = null;
            ActiveChannelSynchronization? activeSynchronization = null;
            var syncTransformers = new List<SyncLineHighlightingTransformer>();
            Action? stopSynchronizedScrolling = null;
            void RefreshSyncHighlighting()
            {
                foreach (var (editor, _) in editors)
                    editor.TextArea.TextView.Redraw();
            }
            bool UpdateActiveSynchronization()
            {
                // Line endings become CRLF (CR and LF alone become LF first, then every LF becomes
                // CRLF), so "a\rb\nc" becomes "a\r\nb\r\nc" before syncing.
                editableTexts = editors.Select(item => item.Highlighter.ProcessLineCountOverride(item.Editor.Text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n"))).ToList();
                // A split single file counts as one editable channel, while separate files need
                // one text per file; otherwise no synchronization is built.
                int editableChannelCount = splitSingleFile ? 1 : channelFilePaths.Length;
                var candidate = editableTexts?.Count == editableChannelCount ? ChannelSyncService.BuildActiveSynchronization(editableTexts, _settings.ChannelSyncScenarios, scenarioBox.SelectedItem as ChannelSyncScenario) : null;
                // Only a candidate whose editable part succeeded is kept, so a failed build leaves
                // no stale synchronization active.
                activeSynchronization = candidate?.EditableSuccess == true ? candidate : null;
                bool fullSuccess = candidate is { Success: true, FullSynchronizationPossible: true };
                scenarioDetails.Text = activeSynchronization?.Error ?? "";
                return fullSuccess;
            }
            int AlignedContentStart(int lineNumber)
            {
                var document = editors[0].Editor.Document;
                var delimiter = activeSynchronization?.ExtractedRow.Delimiter;
                // A line past the end or an empty document returns offset 0.
                if (lineNumber > document.LineCount || document.LineCount == 0) return 0;
                if (!string.IsNullOrEmpty(delimiter))
                {
                    // Searches upward from the given line for the nearest line containing the
                    // delimiter; line 1 is never searched and serves as the fallback.
                    for (int number = lineNumber; number > 1; number--)
                    {
                        var line = document.GetLineByNumber(number);
                        if (document.GetText(line).Contains(delimiter, StringComparison.Ordinal))
                            return line.EndOffset;
                    }
                }
                return document.GetLineByNumber(1).EndOffset;
            }
            void SelectPreferredChannelScenario(Guid? scenarioId)
            {
                var scenarios = (from scenario in _settings.ChannelSyncScenarios orderby scenario.Name select scenario).ToList();
                scenarioBox.ItemsSource = scenarios;
                // Preference order: the requested scenario, then the last used one, then the first
                // by name; the result is null when no scenarios exist.
                scenarioBox.SelectedItem = scenarios.FirstOrDefault(scenario => scenario.Id == scenarioId)
                    ?? scenarios.FirstOrDefault(scenario => scenario.Id == _settings.LastChannelSyncScenarioId)
                    ?? scenarios.FirstOrDefault();
            }
            // A split file has one real file on disk, so only one monitor is created for it, not
            // one per channel.
            for (int index = 0; index < (splitSingleFile ? 1 : channelFilePaths.Length); index++)
            {
                int monitoredChannelIndex = index;
                channelMonitors[index] = new ExternalFileMonitor(channelFilePaths[index]!, () =>
                {
                    // Writes done by the viewer itself and files with a pending deletion do not
                    // count as outside changes.
                    if (channelMonitors[monitoredChannelIndex]?.InternalSaveInProgress == true || ExternalFileMonitor.IsDeletionPending(_settings, channelFilePaths[monitoredChannelIndex]!)) return;
                    var path = channelFilePaths[monitoredChannelIndex]!;
                    var text = File.ReadAllText(path);
                    // While a reload prompt is already open, further change notices are dropped so
                    // dialogs do not stack.
                    if (channelViewer.ExternalFileChangeConfirmationOpen) return;
                    if (channelViewer.HasUnsavedChanges)
                    {
                        channelViewer.ExternalFileChangeConfirmationOpen = true;
                        // Both callbacks clear the open-prompt flag; the second variant passes
                        // true to MarkExternalChannelChange.
                        var decision = ExternalFileReloadPolicy.Decide(Path.GetFileName(path) ?? path, () => { MarkExternalChannelChange(channelViewer, monitoredChannelIndex, text); channelViewer.ExternalFileChangeConfirmationOpen = false; }, () => { MarkExternalChannelChange(channelViewer, monitoredChannelIndex, text, true); channelViewer.ExternalFileChangeConfirmationOpen = false; });
                        // When the policy asks to save first, the reload runs in the background
                        // only after every channel was saved.
                        if (decision.ForceSave && channelViewer.SaveAll?.Invoke() == true && decision.ReloadAfterSave != null)
                            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, decision.ReloadAfterSave);
                        else if (!decision.ForceSave)
                            channelViewer.ExternalFileChangeConfirmationOpen = false;
                        return;
                    }
                    // With a single path (a single file or a split file) the baseline is not
                    // updated here.
                    if (channelFilePaths.Length > 1) savedChannelTexts[monitoredChannelIndex] = text;
                    ApplyExternalChange(channelViewer, channelFilePaths[monitoredChannelIndex]!, () =>
                    {
                        suppressChannelDirty = true;
                        // Setting the text is not treated as a user edit; the finally block clears
                        // the flag even if setting the text throws.
                        try { editors[monitoredChannelIndex].Editor.Text = text; }
                        finally { suppressChannelDirty = false; }
                        channelViewer.HasUnsavedChanges = false;
                    }, blockedByDeletion: editors[monitoredChannelIndex].Highlighter.UserDefinedResults.Any(result => result.ProtectsChannel));
                });
                channelViewer.ExternalFileMonitors.Add(channelMonitors[index]!);
            }
            channelViewer.SaveAll = () =>
            {
                // Saving is refused while an outside change has removed a protecting EXDEF
                // position.
                if (channelViewer.HasPendingExternalDeletion)
                {
                    System.Windows.MessageBox.Show("Dieser Channel Viewer kann nicht gespeichert werden, solange eine externe Änderung eine schützende EXDEF-Stelle entfernt hat.", "Speichern gesperrt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                bool anySaved = false;
                // For a split file only the first editor is written, since all channels share one
                // path.
                for (int i = 0; i < (splitSingleFile ? 1 : editors.Count); i++)
                {
                    // Nur ein tatsächlich geänderter Kanal erzeugt einen
                    // internen Schreibvorgang; der externe Watcher ignoriert diese Dateiänderung.
                    string? channelPath = channelFilePaths[i];
                    // Zeilenenden werden auf CRLF normalisiert.
                    var channelText = editors[i].Editor.Text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
                    // Channels whose text matches the effective disk text are skipped, so an
                    // unchanged channel triggers no write and no watcher event.
                    if (channelPath == null || !NcFile.HasExternalChanges(channelText, ExternalChangeReviewService.EffectiveDiskText(channelPath, savedChannelTexts[i])))
                        continue;
                    // One failed write stops the loop; channels already written stay saved and the
                    // viewer stays marked as unsaved.
                    if (!channelMonitors[i]!.SaveInternalUpdate(channelText))
                        return false;
                    // The baseline stores the editor text as it stands, while the disk gets the
                    // CRLF version; the next dirty check compares against the editor text.
                    savedChannelTexts[i] = editors[i].Editor.Text;
                    anySaved = true;
                }
                channelViewer.HasUnsavedChanges = false;
                // Returns false when nothing needed saving, even though the unsaved flag has been
                // cleared.
                return anySaved;
            };
            scenarioBox.SelectionChanged += (_, _) =>
            {
                // Keeps the synchronization only when full alignment is possible; partial results
                // are dropped on a scenario change.
                activeSynchronization = UpdateActiveSynchronization() ? activeSynchronization : null;
                synchronizeButton.IsEnabled = activeSynchronization?.Success == true;
                // Synchronized scrolling is attached only once, at the first selection change;
                // later changes reuse it through the lambdas, which read current state.
                stopSynchronizedScrolling ??= ChannelSynchronizedScrollService.Attach(editors.Select(item => item.Editor).ToList(), () => splitSingleFile ? AlignedContentStart : null, () => activeSynchronization is { FullSynchronizationPossible: true }, () => syncTransformers.Any(transformer => transformer.ActiveScenario?.Id == activeSynchronization?.ScenarioId), () => true);
                // Ein Wechsel zwischen sichtbaren und unsichtbaren Trennern muss
                // die Zeilenhintergründe sofort neu ermitteln.
                if (editableTexts?.Count == editors.Count) RefreshSyncHighlighting();
                // The first selection during setup is not saved as the last scenario;
                // suppressScenarioSave is cleared only after it.
                if (!suppressScenarioSave && scenarioBox.SelectedItem is ChannelSyncScenario s) { _settings.LastChannelSyncScenarioId = s.Id; SettingsService.Save(_settings); RefreshRecentItems(); }
            };
            SelectPreferredChannelScenario(preferredScenarioId);
            // Turned off only here, so choosing the startup scenario does not overwrite the saved
            // last scenario.
            suppressScenarioSave = false;
            // Queued at input priority so the click finishes before the editors are rewritten.
            synchronizeButton.Click += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                // Aligning needs a full synchronization; a partial one that only allows editing
                // does nothing here.
                if (activeSynchronization is not { Success: true, FullSynchronizationPossible: true }) return;
                bool lineNumbersWereShown = editors[0].Editor.ShowLineNumbers;
                var firstEditorScrollVertical = editors[0].Editor.TextArea.TextView.ScrollOffset.Y;
                foreach (var (editor, _) in editors)
                {
                    editor.ShowLineNumbers = false;
                }
                try
                {
                    var alignedTexts = ChannelSyncService.AlignChannels(editableTexts!, activeSynchronization.Alignment!);
                    for (int index = 0; index < alignedTexts.Count; index++)
                        alignedTexts[index] = editors[index].Highlighter.ProcessLineCountOverride(alignedTexts[index]).Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal).Replace("\n", "\r\n");
                    // Suppressing the dirty check while every editor is overwritten keeps each
                    // TextChanged from comparing against a baseline that is replaced right after.
                    suppressChannelDirty = true;
                    try
                    {
                        for (int index = 0; index < editors.Count; index++)
                        {
                            editors[index].Editor.Text = alignedTexts[index];
                        }
                        // Same rule as for the recombined text: aligned text becomes the new saved
                        // state only if the viewer had no unsaved changes, otherwise the older
                        // baseline is kept for comparison.
                        savedChannelTexts = channelViewer.HasUnsavedChanges ? savedChannelTexts : alignedTexts.ToList();
                    }
                    finally
                    {
                        suppressChannelDirty = false;
                    }
                    channelViewer.HasUnsavedChanges = !alignedTexts.SequenceEqual(savedChannelTexts);
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
                    {
                        ActiveChannelSynchronization.AlignVerticalScroll(editors.Select(item => item.Editor).ToArray(), firstEditorScrollVertical);
                        if (splitSingleFile && splitSeparators is { } splitSeparatorsSnapshot)
                        {
                            // A single split file is shown as one editor again: the aligned
                            // channel texts are joined and rebuilt at the visible separators, so
                            // only the first editor carries the whole file.
                            var recombinedText = ChannelSyncService.RecombineByVisibleSeparators(string.Concat(alignedTexts), splitSeparatorsSnapshot);
                            suppressChannelDirty = true;
                            try
                            {
                                editors[0].Editor.Text = recombinedText;
                            }
                            finally
                            {
                                suppressChannelDirty = false;
                            }
                            // The saved baseline moves to the recombined text only when nothing
                            // was unsaved before, so pre-existing edits stay marked as unsaved
                            // after synchronizing.
                            savedChannelTexts = channelViewer.HasUnsavedChanges ? savedChannelTexts : [recombinedText];
                            channelViewer.HasUnsavedChanges = recombinedText != savedChannelTexts[0];
                            editors[0].Highlighter.RecalculateResults(editors[0].Editor.TextArea.TextView);
                        }
                        bool hasVisibleAlignedSeparator = alignedTexts.Any(text => text.Split('\n').Any(line => line.TrimStart().StartsWith(activeSynchronization!.ExtractedRow.Delimiter, StringComparison.Ordinal)));
                        ActiveChannelSynchronization.AlignVerticalScroll(editors.Select(item => item.Editor).ToArray(), firstEditorScrollVertical);
                        editors[0].Editor.ShowLineNumbers = lineNumbersWereShown;
                        for (int index = 0; index < editors.Count; index++)
                        {
                            // Keeps only highlights whose line still exists in the aligned text
                            // and still starts with the delimiter; LineNumber is 1-based, so line
                            // 1 maps to index 0 of the split.
                            var c = editors[index].Highlighter.SyncLineHighlights.Where(item => item.LineNumber >= 1 && item.LineNumber <= alignedTexts[index].Split('\n').Length && alignedTexts[index].Split('\n')[item.LineNumber - 1].TrimStart().StartsWith(activeSynchronization!.ExtractedRow.Delimiter, StringComparison.Ordinal)).ToList();
                            // When any aligned separator is visible, one more highlight is added
                            // for line N+1, where N is the length of the first line; for a first
                            // line "%" that is line 2.
                            editors[index].Highlighter.SyncLineHighlights = hasVisibleAlignedSeparator ? [.. c, new SyncLineHighlight(alignedTexts[index].TakeWhile(ch => ch != '\n').Length + 1)] : c;
                        }
                        RefreshSyncHighlighting();
                        // A caret at offset 0 can pull the view back to the top after refocusing,
                        // so the scroll position is applied once more in that case.
                        if (editors[0].Editor.CaretOffset == 0) ActiveChannelSynchronization.AlignVerticalScroll(editors.Select(item => item.Editor).ToArray(), firstEditorScrollVertical);
                        var firstEditor = editors[0].Editor;
                        firstEditor.FontFamily = DocumentTabService.EditorFontFamilies[_settings.EditorFontIndex];
                        firstEditor.Focus();
                        // The font is set again and the view redrawn at input priority, after the
                        // focus change, so the first editor renders with the configured font.
                        _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                        {
                            if (channelViewer.RefreshDisplay != null)
                                channelViewer.RefreshDisplay();
                            else
                            {
                                firstEditor.TextArea.InvalidateVisual();
                                firstEditor.TextArea.TextView.InvalidateVisual();
                            }
                            firstEditor.FontFamily = DocumentTabService.EditorFontFamilies[_settings.EditorFontIndex];
                        });
                    });
                }
                finally { 
                    // Line numbers were switched off during alignment; the finally block restores
                    // them even if AlignChannels throws.
                    foreach (var (editor, _) in editors) { editor.ShowLineNumbers = lineNumbersWereShown; }
                }
            });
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
            channelViewer.RefreshDisplay = () => { foreach (var (editor, _) in editors) { editor.TextArea.InvalidateVisual(); editor.TextArea.TextView.InvalidateVisual(); } };
            channelViewer.CreatePrintJob = () => CreateChannelViewerPrintJob(channelViewer.DisplayName, channelLabels, editors.Select(item => item.Editor).ToList());
            tab.Content = viewerPanel;
            AddRecentChannelViewer(fileNames, (scenarioBox.SelectedItem as ChannelSyncScenario)?.Id);
        }
        catch (Exception ex)
        {
            // Ein vom Benutzer bewusst geschlossener Ladevorgang darf im
            // Fehlerzweig nicht reaktiviert werden.
            if (!DocumentsTab.Items.Contains(tab)) return;
            tab.Content = new TextBlock { Text = "Channel Viewer konnte nicht geöffnet werden.\n\n" + ex.Message, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40)), FontSize = 15, MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
    }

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
        // The caret starts at the top of a new editor.
        editor.CaretOffset = 0;
        return editor;
    }
}
