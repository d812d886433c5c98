/*
 * Backs the per-tab helper contexts of the main window: a channel viewer context saves channel
 * editors, switches sync scenarios, toggles a read-only synchronized view and builds print jobs,
 * while per-channel editor contexts track dirty state and save single channels. Channel dirty
 * state rests on the channel viewer's DirtyChannels collection compared against the
 * savedChannelTexts baselines, and synchronizationActive plus suppressChannelDirty keep aligned
 * display text out of that bookkeeping. For comparisons, the aligned rows list is the single
 * source from which both editor texts and both DiffLineInfo lists are rebuilt after saves, merges,
 * undo and redo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using NcCodeEditor.Comparison;
using NcCodeEditor.Models;
using NcCodeEditor.Services;

namespace NcCodeEditor
{
    public partial class MainWindow : Window
    {
        private sealed partial class ChannelViewerContext
        {
            /// <summary>
            /// While synchronization is active the editors hold the aligned, read-only texts built
            /// by ChannelSynchronizationService, so EndSynchronization() runs before any editor
            /// text is read for saving.
            /// </summary>
            internal bool SaveAllChannels()
            {
                if (synchronizationActive)
                {
                    EndSynchronization();
                }
                // All channels come from one file here, so Join recombines every editor's text and
                // the whole file is written even if only one channel is dirty; that is why every
                // baseline is refreshed and DirtyChannels is cleared afterwards.
                if (splitSingleFile)
                {
                    var combinedText = ChannelFileSplitService.Join(editors.Select(item => item.Editor.Text));
                    // A failed write returns false before any baseline or dirty flag changes; the
                    // callback acknowledges every channel monitor rather than one.
                    if (!tabContext.owner.SaveChannelFile(channelFilePaths[0], combinedText, false, AcknowledgeChannelMonitors)) return false;
                    for (var index = 0; index < editors.Count; index++)
                    {
                        savedChannelTexts[index] = editors[index].Editor.Text;
                    }
                    tabContext.channelViewer.DirtyChannels.Clear();
                }
                else
                {
                    // ToList takes a copy because the loop removes entries from DirtyChannels
                    // while iterating. Channels are saved in ascending order and a failure stops
                    // the loop: with dirty {2, 0}, channel 0 is saved and removed, and if channel
                    // 2 fails, false is returned with only {2} left dirty.
                    foreach (var index in tabContext.channelViewer.DirtyChannels.OrderBy(channel => channel).ToList())
                    {
                        // The foreach variable is a fresh variable on each iteration, so each
                        // callback acknowledges the monitor of its own channel.
                        if (!tabContext.owner.SaveChannelFile(channelFilePaths[index], editors[index].Editor.Text, false, () => channelMonitors[index]?.AcknowledgeCurrentState())) return false;
                        savedChannelTexts[index] = editors[index].Editor.Text;
                        tabContext.channelViewer.DirtyChannels.Remove(index);
                    }
                }
                if (tabContext.channelViewer.Tab != null)
                {
                    tabContext.channelViewer.Tab.Header = tabContext.owner.CreateChannelViewerHeader(tabContext.channelViewer);
                }
                tabContext.owner.UpdateWindowState();
                return true;
            }

            /// <summary>
            /// Skips null monitor slots; used as the save callback for a split single file, where
            /// one write touches every channel.
            /// </summary>
            internal void AcknowledgeChannelMonitors()
            {
                foreach (var monitor in channelMonitors)
                {
                    monitor?.AcknowledgeCurrentState();
                }
            }

            /// <summary>
            /// Rules take precedence: when SyncRules has text, the identifier and number ranges are
            /// left out. For example, rules "A" and "B" on separate lines become "Regeln: A; B".
            /// With no filled fields the text ends up empty.
            /// </summary>
            internal void ShowScenarioDetails(ChannelSyncScenario scenario)
            {
                if (scenario == null)
                {
                    scenarioDetails.Text = "Keine Konfiguration vorhanden – bitte in den Einstellungen anlegen.";
                    return;
                }
                var details = new List<string>();
                if (!string.IsNullOrWhiteSpace(scenario.SyncRules))
                {
                    details.Add("Regeln: " + scenario.SyncRules.Replace(Environment.NewLine, "; "));
                }
                else if (!string.IsNullOrWhiteSpace(scenario.SyncIdentifier))
                {
                    details.Add("Erkenner: " + scenario.SyncIdentifier);
                }
                // Number ranges are shown only when there are no rules, even if an identifier is
                // also shown.
                if (string.IsNullOrWhiteSpace(scenario.SyncRules) && !string.IsNullOrWhiteSpace(scenario.NumberRanges))
                {
                    details.Add("Nummern: " + scenario.NumberRanges);
                }
                if (!string.IsNullOrWhiteSpace(scenario.ChannelReference))
                {
                    details.Add("Kanäle: " + scenario.ChannelReference);
                }
                if (!string.IsNullOrWhiteSpace(scenario.ChannelSeparators))
                {
                    details.Add("Dateitrenner: " + scenario.ChannelSeparators);
                }
                scenarioDetails.Text = string.Join("  |  ", details);
            }

            internal void ReloadScenarios(Guid? scenarioId)
            {
                // Clearing ItemsSource first makes the ComboBox re-read the collection, since
                // assigning the same instance again would not count as a change.
                scenarioBox.ItemsSource = null;
                scenarioBox.ItemsSource = tabContext.owner._settings.ChannelSyncScenarios;
                scenarioBox.IsEnabled = tabContext.owner._settings.ChannelSyncScenarios.Count > 0;
                // Keeps the scenario with the given id, otherwise falls back to the first one, or
                // to null when the list is empty, which shows the "no configuration" message.
                scenarioBox.SelectedItem = tabContext.owner._settings.ChannelSyncScenarios.FirstOrDefault(scenario => scenario.Id == scenarioId)
                    ?? tabContext.owner._settings.ChannelSyncScenarios.FirstOrDefault();
                ShowScenarioDetails(scenarioBox.SelectedItem as ChannelSyncScenario);
            }

            internal void ScenarioBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Any scenario change drops the aligned view before the new scenario's details are
                // shown.
                EndSynchronization();
                var scenario = scenarioBox.SelectedItem as ChannelSyncScenario;
                ShowScenarioDetails(scenario);
                // ApplyChannelSettings sets suppressScenarioSave while it reloads, so programmatic
                // selection changes do not record a recent-viewer entry; it records one itself
                // afterwards.
                if (!suppressScenarioSave)
                {
                    tabContext.owner.AddRecentChannelViewer(tabContext.fileNames, scenario?.Id);
                }
            }

            internal void SynchronizeButton_Click(object sender, RoutedEventArgs e)
            {
                // The button toggles: while synchronization is active, a click calls
                // EndSynchronization() and does nothing else.
                if (synchronizationActive)
                {
                    EndSynchronization();
                    return;
                }
                var scenario = scenarioBox.SelectedItem as ChannelSyncScenario;
                if (scenario == null)
                {
                    MessageBox.Show(tabContext.owner, "Bitte zuerst eine Synchronisationskonfiguration auswählen.", "Channel Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                try
                {
                    // Keeps the editable texts while the editors show aligned versions; every path
                    // that does not enter synchronization sets it back to null.
                    editableTexts = editors.Select(item => item.Editor.Text).ToList();
                    var synchronization = ChannelSynchronizationService.Build(editableTexts, scenario);
                    // With zero markers nothing is aligned and the editors are left untouched.
                    if (synchronization.SynchronizedMarkerCount == 0)
                    {
                        editableTexts = null;
                        MessageBox.Show(tabContext.owner, "Es wurden keine gemeinsamen Synchronmarken in mindestens zwei Kanälen gefunden.", "Channel Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    for (var index = 0; index < editors.Count; index++)
                    {
                        // Set before each Text assignment so Editor_TextChanged ignores the
                        // aligned text and no channel is marked dirty; it is cleared after the
                        // loop and again in the catch.
                        suppressChannelDirty = true;
                        var editor = editors[index].Editor;
                        editor.Text = synchronization.Texts[index];
                        editor.IsReadOnly = true;
                        // One transformer per editor, holding that channel's highlighted lines; it
                        // is collected in syncTransformers and registered on the view, and Redraw
                        // makes the highlighting appear at once.
                        var transformer = new SyncLineHighlightingTransformer(synchronization.HighlightedLines[index]);
                        syncTransformers.Add(transformer);
                        editor.TextArea.TextView.LineTransformers.Add(transformer);
                        editor.TextArea.TextView.Redraw();
                    }
                    suppressChannelDirty = false;
                    // The return value of EnableSynchronizedScrolling is kept in
                    // stopSynchronizedScrolling.
                    stopSynchronizedScrolling = EnableSynchronizedScrolling(editors.Select(item => item.Editor).ToList());
                    // CreatePrintJob reads activeSynchronization for the highlighted lines of each
                    // column.
                    activeSynchronization = synchronization;
                    synchronizationActive = true;
                    synchronizeButton.Content = "Synchronisation beenden";
                    // Prefixes the count to the existing details, e.g. 3 markers gives "3
                    // Synchronmarke(n) ausgerichtet  |  Regeln: …".
                    scenarioDetails.Text = $"{synchronization.SynchronizedMarkerCount} Synchronmarke(n) ausgerichtet  |  " + scenarioDetails.Text;
                }
                catch (Exception exception)
                {
                    suppressChannelDirty = false;
                    editableTexts = null;
                    MessageBox.Show(tabContext.owner, exception.Message, "Synchronisation konnte nicht erstellt werden", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            /// <summary>
            /// Reapplies editor settings to every channel editor, then reloads scenarios while
            /// keeping the selection by id. The recent entry is recorded once with the final
            /// selection, which falls back to the first scenario if the previous one no longer
            /// exists.
            /// </summary>
            internal void ApplyChannelSettings()
            {
                foreach (var item in editors)
                {
                    tabContext.owner.ApplySettings(item.Editor, item.Highlighter);
                }
                var scenarioId = (scenarioBox.SelectedItem as ChannelSyncScenario)?.Id;
                suppressScenarioSave = true;
                ReloadScenarios(scenarioId);
                suppressScenarioSave = false;
                tabContext.owner.AddRecentChannelViewer(tabContext.fileNames, (scenarioBox.SelectedItem as ChannelSyncScenario)?.Id);
            }

            /// <summary>
            /// Builds one column per channel from its label and the current editor text, so a
            /// synchronized view prints the aligned texts.
            /// </summary>
            internal PrintJob CreatePrintJob()
            {
                var columns = new List<PrintColumn>();
                for (var index = 0; index < editors.Count; index++)
                {
                    IReadOnlyDictionary<int, PrintLineHighlight> highlights = null;
                    if (activeSynchronization != null)
                    {
                        // Each highlighted line maps to Synchronized; ToDictionary requires the
                        // line numbers of one channel to be distinct. Without an active
                        // synchronization, highlights stay null.
                        highlights = activeSynchronization.HighlightedLines[index].ToDictionary(line => line, _ => PrintLineHighlight.Synchronized);
                    }
                    columns.Add(new PrintColumn(channelLabels[index], editors[index].Editor.Text, highlights));
                }
                return new PrintJob(synchronizationActive ? "Synchronisierte Darstellung – " + tabContext.channelViewer.DisplayName : tabContext.channelViewer.DisplayName, columns);
            }
        }

        /// <summary>
        /// Ties one channel's TextEditor to its index and file path and handles focus, text changes
        /// and saving for that channel.
        /// </summary>
        private sealed class ChannelEditorContext
        {
            public TextEditor editor;
            public int channelIndex;
            public string filePath;
            public ChannelViewerContext viewer;

            internal void Editor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                // Records the focused editor both on the viewer context and on the channel viewer
                // model.
                viewer.lastActiveChannelEditor = editor;
                viewer.tabContext.channelViewer.LastActiveEditor = editor;
            }

            /// <summary>
            /// Dirty state is a comparison against the saved baseline, so typing back to the saved
            /// text clears it: saved "G1", edited to "G1X" adds the channel, and undoing back to
            /// "G1" removes it again.
            /// </summary>
            internal void Editor_TextChanged(object sender, EventArgs e)
            {
                // Skips changes made while aligned texts are being loaded.
                if (viewer.suppressChannelDirty) return;
                if (string.Equals(editor.Text, viewer.savedChannelTexts[channelIndex], StringComparison.Ordinal))
                {
                    viewer.tabContext.channelViewer.DirtyChannels.Remove(channelIndex);
                }
                else
                {
                    viewer.tabContext.channelViewer.DirtyChannels.Add(channelIndex);
                }
                if (viewer.tabContext.channelViewer.Tab != null)
                {
                    viewer.tabContext.channelViewer.Tab.Header = viewer.tabContext.owner.CreateChannelViewerHeader(viewer.tabContext.channelViewer);
                }
                viewer.tabContext.owner.UpdateWindowState();
            }

            internal void SaveChannel()
            {
                // Saving is blocked during synchronization because the editors then hold aligned,
                // read-only text.
                if (viewer.synchronizationActive)
                {
                    MessageBox.Show(viewer.tabContext.owner, "Bitte zuerst die Synchronisationsansicht beenden. Danach kann das bearbeitbare Programm gespeichert werden.", "Channel Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // For a split file, every channel's text is joined and written, so saving one
                // channel writes all of them.
                var text = viewer.splitSingleFile ? ChannelFileSplitService.Join(viewer.editors.Select(item => item.Editor.Text)) : editor.Text;
                // Only the monitor of the file just written is acknowledged; a split file has its
                // one monitor at index 0, so a change to another channel's file is still reported.
                if (!viewer.tabContext.owner.SaveChannelFile(filePath, text, true, () =>
                {
                    viewer.channelMonitors[viewer.splitSingleFile ? 0 : channelIndex]?.AcknowledgeCurrentState();
                })) return;
                // The written file held every channel, so every baseline is refreshed and
                // DirtyChannels is cleared.
                if (viewer.splitSingleFile)
                {
                    for (var index = 0; index < viewer.editors.Count; index++)
                    {
                        viewer.savedChannelTexts[index] = viewer.editors[index].Editor.Text;
                    }
                    viewer.tabContext.channelViewer.DirtyChannels.Clear();
                }
                else
                {
                    viewer.savedChannelTexts[channelIndex] = editor.Text;
                    viewer.tabContext.channelViewer.DirtyChannels.Remove(channelIndex);
                }
                if (viewer.tabContext.channelViewer.Tab != null)
                {
                    viewer.tabContext.channelViewer.Tab.Header = viewer.tabContext.owner.CreateChannelViewerHeader(viewer.tabContext.channelViewer);
                }
                viewer.tabContext.owner.UpdateWindowState();
            }
        }

        /// <summary>
        /// Binds a channel index so a parameterless callback can reload that channel after an
        /// external change.
        /// </summary>
        private sealed class ChannelActionContext
        {
            public int channelIndex;
            public ChannelViewerContext viewer;

            internal void InvokeChannelAction()
            {
                viewer.ReloadExternallyChangedChannel(channelIndex);
            }
        }

        /// <summary>
        /// Links a CompareTab model to the window; the side methods pass true for the left side and
        /// false for the right.
        /// </summary>
        private sealed class ComparisonContext
        {
            public CompareTab comparison;
            public MainWindow owner;
            public string[] fileNames;
            public string rightFileName;
            public string leftFileName;
            public TabItem tab;

            internal void UpdateComparisonTabHeader()
            {
                if (comparison.Tab != null)
                {
                    comparison.Tab.Header = owner.CreateComparisonHeader(comparison);
                }
                owner.UpdateWindowState();
            }

            internal void SelectLeftFile()
            {
                owner.SelectComparisonSideFile(comparison, true);
            }

            internal void ReplaceLeftFile(string path)
            {
                owner.ReplaceComparisonSide(comparison, true, path);
            }

            internal void SelectRightFile()
            {
                owner.SelectComparisonSideFile(comparison, false);
            }

            internal void ReplaceRightFile(string path)
            {
                owner.ReplaceComparisonSide(comparison, false, path);
            }
        }

        private sealed partial class ComparisonEditorContext
        {
            /// <summary>
            /// The line arrays feed AlignLines.
            /// </summary>
            public string[] leftLines;
            public string[] rightLines;
            /// <summary>
            /// Aligned rows; a null Left or Right means the line is missing on that side. Editor
            /// texts and leftInfos/rightInfos are rebuilt from this list, index for index.
            /// </summary>
            public List<DiffRow> rows;
            public TextEditor leftEditor;
            public TextEditor rightEditor;
            public ExternalFileMonitor leftMonitor;
            public ExternalFileMonitor rightMonitor;
            public List<DiffLineInfo> leftInfos;
            public List<DiffLineInfo> rightInfos;
            public bool swapped;
            /// <summary>
            /// Snapshots hold a copy of the rows plus both dirty flags, as produced by
            /// CurrentComparisonSnapshot.
            /// </summary>
            public Stack<(List<DiffRow> Rows, bool LeftDirty, bool RightDirty)> comparisonUndo;
            public Stack<(List<DiffRow> Rows, bool LeftDirty, bool RightDirty)> comparisonRedo;
            public bool unimportantVisible;
            public TextBlock statisticsText;
            public Stopwatch comparisonTimer;
            public Button showUnimportant;
            public Border overview;
            public Action refreshAllMergeControls;
            public Canvas mergeCanvas;
            public Action refreshMergeButtons;
            public bool mergeRefreshScheduled;
            public Border leftPanel;
            public Border rightPanel;
            public ComparisonContext comparisonContext;

            internal List<DiffRow> AlignLines()
            {
                return LineComparer.Align(leftLines, rightLines);
            }

            internal bool IsLeftLineMissing(int lineNumber)
            {
                return lineNumber <= rows.Count && rows[lineNumber - 1].Left == null;
            }

            internal bool IsRightLineMissing(int lineNumber)
            {
                return lineNumber <= rows.Count && rows[lineNumber - 1].Right == null;
            }

            internal void LeftEditor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                comparisonContext.comparison.LastActiveEditor = leftEditor;
            }

            internal void RightEditor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                comparisonContext.comparison.LastActiveEditor = rightEditor;
            }

            /// <summary>
            /// Writes the Left value of every row; the dirty flag and header change only after a
            /// successful save.
            /// </summary>
            internal void SaveLeft()
            {
                if (!comparisonContext.owner.SaveComparisonSide(comparisonContext.fileNames[0], rows.Select(row => row.Left), true, leftMonitor)) return;
                comparisonContext.comparison.LeftDirty = false;
                comparisonContext.UpdateComparisonTabHeader();
            }

            internal void SaveRight()
            {
                if (!comparisonContext.owner.SaveComparisonSide(comparisonContext.fileNames[1], rows.Select(row => row.Right), true, rightMonitor)) return;
                comparisonContext.comparison.RightDirty = false;
                comparisonContext.UpdateComparisonTabHeader();
            }

            /// <summary>
            /// Only dirty sides are written, left first; if the left save fails, the right is not
            /// attempted and the header stays unchanged.
            /// </summary>
            internal bool SaveBothComparisonSides()
            {
                if (comparisonContext.comparison.LeftDirty)
                {
                    if (!comparisonContext.owner.SaveComparisonSide(comparisonContext.fileNames[0], rows.Select(row => row.Left), false, leftMonitor)) return false;
                    comparisonContext.comparison.LeftDirty = false;
                }
                if (comparisonContext.comparison.RightDirty)
                {
                    if (!comparisonContext.owner.SaveComparisonSide(comparisonContext.fileNames[1], rows.Select(row => row.Right), false, rightMonitor)) return false;
                    comparisonContext.comparison.RightDirty = false;
                }
                comparisonContext.UpdateComparisonTabHeader();
                return true;
            }

            /// <summary>
            /// ToList copies the list, and merges replace rows with new record instances through
            /// with, so later edits do not alter a stored snapshot.
            /// </summary>
            internal (List<DiffRow> Rows, bool LeftDirty, bool RightDirty) CurrentComparisonSnapshot()
                => (rows.ToList(), comparisonContext.comparison.LeftDirty, comparisonContext.comparison.RightDirty);

            internal void RebuildDiffInfos()
            {
                // The info lists are rebuilt whole so they stay parallel to rows after rows are
                // added or removed.
                leftInfos.Clear(); leftInfos.AddRange(rows.Select(row => new DiffLineInfo(row.LeftKind, row.LeftDiffStart, row.LeftDiffLength)));
                rightInfos.Clear(); rightInfos.AddRange(rows.Select(row => new DiffLineInfo(row.RightKind, row.RightDiffStart, row.RightDiffLength)));
            }

            internal void RestoreComparisonSnapshot((List<DiffRow> Rows, bool LeftDirty, bool RightDirty) snapshot)
            {
                // Refills the existing list instance rather than replacing it, so every holder of
                // rows sees the restored content.
                rows.Clear();
                rows.AddRange(snapshot.Rows);
                comparisonContext.comparison.LeftDirty = snapshot.LeftDirty;
                comparisonContext.comparison.RightDirty = snapshot.RightDirty;
                RebuildDiffInfos();
                UpdateComparisonEditorText(leftEditor, rows.Select(row => row.Left));
                UpdateComparisonEditorText(rightEditor, rows.Select(row => row.Right));
                RefreshDisplay();
                comparisonContext.UpdateComparisonTabHeader();
            }

            internal void MoveDiff(bool forward)
            {
                // Collects 1-based line numbers of rows where either side differs; both editors
                // show one row per line, so the numbers match in both.
                var changedLines = Enumerable.Range(0, rows.Count).Where(index => leftInfos[index].Kind != DiffKind.Equal || rightInfos[index].Kind != DiffKind.Equal).Select(index => index + 1).ToList();
                if (changedLines.Count == 0) return;
                var current = leftEditor.TextArea.Caret.Line;
                // Example with changed lines [3, 8, 12]: a caret on 8 moving forward goes to 12;
                // from 12 nothing follows, the default 0 comes back, and the move wraps to 3.
                var target = forward ? changedLines.FirstOrDefault(line => line > current) : changedLines.LastOrDefault(line => line < current);
                // 0 is a safe sentinel because caret lines start at 1.
                if (target == 0) target = forward ? changedLines[0] : changedLines[^1];
                leftEditor.TextArea.Caret.Line = target;
                leftEditor.TextArea.Caret.Column = 1;
                rightEditor.TextArea.Caret.Line = target;
                rightEditor.TextArea.Caret.Column = 1;
                leftEditor.ScrollToLine(target);
                rightEditor.ScrollToLine(target);
                (swapped ? rightEditor : leftEditor).Focus();
            }

            internal void PreviousDiffButton_Click(object sender, RoutedEventArgs e)
            {
                MoveDiff(false);
            }

            internal void NextDiffButton_Click(object sender, RoutedEventArgs e)
            {
                MoveDiff(true);
            }

            /// <summary>
            /// blockStart and blockEnd are inclusive 0-based row indexes. The pre-merge snapshot
            /// goes on the undo stack, and redo is cleared because a new edit invalidates it.
            /// </summary>
            internal void MergeComparisonLines(int blockStart, int blockEnd, bool leftToRight)
            {
                comparisonUndo.Push(CurrentComparisonSnapshot());
                comparisonRedo.Clear();
                // Only the side that receives the copied lines is marked dirty.
                if (leftToRight) comparisonContext.comparison.RightDirty = true; else comparisonContext.comparison.LeftDirty = true;
                for (var index = blockStart; index <= blockEnd; index++)
                {
                    var row = rows[index];
                    // The copied rows become equal with empty diff ranges on both sides.
                    rows[index] = leftToRight ? row with { Right = row.Left, LeftKind = DiffKind.Equal, RightKind = DiffKind.Equal, LeftDiffStart = 0, LeftDiffLength = 0, RightDiffStart = 0, RightDiffLength = 0 } : row with { Left = row.Right, LeftKind = DiffKind.Equal, RightKind = DiffKind.Equal, LeftDiffStart = 0, LeftDiffLength = 0, RightDiffStart = 0, RightDiffLength = 0 };
                }
                // Copying a missing line deletes the target line: merging left-to-right on a row
                // with Left null and Right "X" leaves both null, and the row is removed.
                rows.RemoveAll(row => row.Left == null && row.Right == null);
                RebuildDiffInfos();
                UpdateComparisonEditorText(leftEditor, rows.Select(row => row.Left));
                UpdateComparisonEditorText(rightEditor, rows.Select(row => row.Right));
                comparisonContext.UpdateComparisonTabHeader();
                RefreshDisplay();
            }
        }
    }
}
