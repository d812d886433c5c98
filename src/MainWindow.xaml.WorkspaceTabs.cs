/*
 * Manages workspace tabs in the main window: saving a channel file, building a channel viewer's
 * tab header with a close button, and opening or reopening side-by-side comparisons of two NC
 * programs. A comparison request with both paths goes to OpenComparison. Otherwise
 * OpenPartialComparison adds a tab, reads whichever files were given, aligns their lines on a
 * background task and fills two editors whose scrolling is synchronized. Replacing one side of a
 * comparison disposes the tab's file monitors, removes the tab and reopens through
 * OpenComparisonSides, keeping the other side's stored path, so a side change builds a fresh tab
 * instead of updating the old one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using ICSharpCode.AvalonEdit.Document;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Documents;
using NcCodeEditor.Comparison;
using NcCodeEditor.Services;
using NcCodeEditor.Models;

namespace NcCodeEditor
{
    public partial class MainWindow
    {
        /// <summary>
        /// The acknowledge callback runs only after the write returns, so the caller's saved state
        /// is marked only on success. An exception from the write or from the callback shows its
        /// message and yields false.
        /// </summary>
        private bool SaveChannelFile(string filePath, string text, bool showConfirmation = true, Action? acknowledgeCurrentState = null)
        {
            try
            {
                NcFileService.WriteText(filePath, text);
                acknowledgeCurrentState?.Invoke();
                if (showConfirmation)
                {
                    MessageBox.Show(this, Path.GetFileName(filePath) + " wurde gespeichert.", "Channel Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Datei konnte nicht gespeichert werden", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private StackPanel CreateChannelViewerHeader(ChannelViewerTab channelViewer)
        {
            var close = new Button
            {
                Content = "×",
                Tag = channelViewer,
                ToolTip = "Channel Viewer schließen",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(5, 0, 5, 1),
                Margin = new Thickness(9, 0, 0, 0),
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent
            };
            close.Click += (_, e) =>
            {
                // Marking the click handled keeps the routed event from travelling further up to
                // the tab that hosts this header.
                e.Handled = true;
                // If the user declines, the viewer and its file monitors stay untouched.
                if (!ConfirmCloseWorkspaceTab(channelViewer.DisplayName, channelViewer.IsDirty))
                {
                    return;
                }

                // Each external file monitor is disposed before the tab leaves the tab control, so
                // the closed viewer stops reacting to changes on disk.
                foreach (var monitor in channelViewer.ExternalFileMonitors)
                {
                    monitor.Dispose();
                }

                DocumentsTab.Items.Remove(channelViewer.Tab);
                UpdateWindowState();
            };

            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = (channelViewer.IsDirty ? "● " : "") + channelViewer.DisplayName,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            panel.Children.Add(close);
            return panel;
        }

        private void OpenComparisonSides(string? leftPath = null, string? rightPath = null)
        {
            // Both sides must be non-blank for a full comparison. For example, a left path of
            // "a.nc" with a null right path goes to the partial comparison instead.
            if (!string.IsNullOrWhiteSpace(leftPath) && !string.IsNullOrWhiteSpace(rightPath))
            {
                OpenComparison(new[] { leftPath, rightPath });
                return;
            }
            OpenPartialComparison(leftPath, rightPath);
        }

        private void SelectComparisonSideFile(CompareTab comparison, bool left)
        {
            var dialog = new OpenFileDialog
            {
                Title = left ? "Linkes NC-Programm auswählen" : "Rechtes NC-Programm auswählen",
                Multiselect = false,
                Filter = "NC-Dateien|*.nc;*.tap;*.cnc;*.gcode;*.mpf;*.spf;*.dnc;*.prg;*.h|HEIDENHAIN-Dateien|*.h|Textdateien|*.txt|Alle Dateien|*.*"
            };
            // ShowDialog returns a nullable bool, and only true means a file was chosen.
            if (dialog.ShowDialog(this) == true)
            {
                ReplaceComparisonSide(comparison, left, dialog.FileName);
            }
        }

        private void ReplaceComparisonSide(CompareTab comparison, bool left, string filePath)
        {
            // A path that does not exist, such as a dropped file that has since been deleted, is
            // ignored without a message.
            if (!File.Exists(filePath))
            {
                return;
            }

            if (comparison.IsDirty)
            {
                var decision = MessageBox.Show(
                    this,
                    "Der Vergleich enthält ungespeicherte Änderungen.\n\nSollen diese vor dem Wechsel der Datei gespeichert werden?",
                    "Datei im Vergleich wechseln",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                if (decision == MessageBoxResult.Cancel)
                {
                    return;
                }
                // Yes tries SaveAll and aborts if it reports failure. If SaveAll is null the
                // comparison with false is not met, so the switch goes ahead. No discards the
                // changes and continues.
                if (decision == MessageBoxResult.Yes && comparison.SaveAll?.Invoke() == false)
                {
                    return;
                }
            }

            // Only the newly chosen side is normalized. The other side keeps its stored path,
            // which may be null for an empty side.
            var leftPath = left ? Path.GetFullPath(filePath) : comparison.LeftFilePath;
            var rightPath = left ? comparison.RightFilePath : Path.GetFullPath(filePath);
            // The monitors are disposed and the list is cleared before the old tab is removed, so
            // the replaced comparison stops watching its files.
            foreach (var monitor in comparison.ExternalFileMonitors)
            {
                monitor.Dispose();
            }
            comparison.ExternalFileMonitors.Clear();
            if (comparison.Tab != null)
            {
                DocumentsTab.Items.Remove(comparison.Tab);
            }

            OpenComparisonSides(leftPath, rightPath);
        }

        private async void OpenPartialComparison(string? leftPath, string? rightPath)
        {
            // Blank paths become null and the rest become full paths, so names, display text and
            // monitoring all use one form.
            leftPath = string.IsNullOrWhiteSpace(leftPath) ? null : Path.GetFullPath(leftPath);
            rightPath = string.IsNullOrWhiteSpace(rightPath) ? null : Path.GetFullPath(rightPath);
            var leftName = leftPath == null ? "Datei auswählen" : Path.GetFileName(leftPath);
            var rightName = rightPath == null ? "Datei auswählen" : Path.GetFileName(rightPath);
            var comparison = new CompareTab
            {
                LeftFilePath = leftPath,
                RightFilePath = rightPath,
                DisplayName = leftPath == null && rightPath == null
                    ? "Leerer Vergleich"
                    : leftName + " ⇄ " + rightName
            };
            // The tab is added and selected before any file is read, so it appears at once. Its
            // content is filled in after the asynchronous work finishes.
            var tab = new TabItem { Tag = comparison };
            comparison.Tab = tab;
            tab.Header = CreateComparisonHeader(comparison);
            DocumentsTab.Items.Add(tab);
            EnsureHomeTab();
            DocumentsTab.SelectedItem = tab;
            UpdateWindowState();

            try
            {
                var leftLines = leftPath == null ? Array.Empty<string>() : await File.ReadAllLinesAsync(leftPath, Encoding.UTF8);
                var rightLines = rightPath == null ? Array.Empty<string>() : await File.ReadAllLinesAsync(rightPath, Encoding.UTF8);
                // While the reads were awaited the user may have closed the tab, and in that case
                // no editors are built.
                if (!DocumentsTab.Items.Contains(tab))
                {
                    return;
                }

                // The alignment runs on the thread pool. The continuation resumes on the UI thread
                // because the await captures the dispatcher context.
                var rows = await Task.Run(() => LineComparer.Align(leftLines, rightLines));
                var leftInfos = rows.Select(row => new DiffLineInfo(row.LeftKind, row.LeftDiffStart, row.LeftDiffLength)).ToList();
                var rightInfos = rows.Select(row => new DiffLineInfo(row.RightKind, row.RightDiffStart, row.RightDiffLength)).ToList();
                var leftEditor = CreateComparisonEditor(rows.Select(row => row.Left), leftInfos, line => line <= rows.Count && rows[line - 1].Left == null);
                var rightEditor = CreateComparisonEditor(rows.Select(row => row.Right), rightInfos, line => line <= rows.Count && rows[line - 1].Right == null);
                comparison.Editors = [leftEditor, rightEditor];
                SynchronizeScrolling(leftEditor, rightEditor);

                // The grid has two equal star-sized columns for the panels, separated by an
                // 8-pixel gutter column.
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                // Each panel's pick-file and dropped-path callbacks lead to ReplaceComparisonSide
                // for its own side.
                var left = CreateComparePanel(leftName, leftEditor, null, () => SelectComparisonSideFile(comparison, left: true), path => ReplaceComparisonSide(comparison, left: true, path), leftPath);
                var right = CreateComparePanel(rightName, rightEditor, null, () => SelectComparisonSideFile(comparison, left: false), path => ReplaceComparisonSide(comparison, left: false, path), rightPath);
                Grid.SetColumn(left, 0);
                Grid.SetColumn(right, 2);
                grid.Children.Add(left);
                grid.Children.Add(right);
                tab.Content = grid;
                UpdateExternalFileMonitoring(false);
            }
            catch (Exception ex)
            {
                // The error text replaces the content only while the tab is still open. A tab
                // closed mid-load is left alone.
                if (DocumentsTab.Items.Contains(tab))
                {
                    tab.Content = CreateComparisonErrorContent(ex.Message);
                }
            }
        }
    }
}
