/*
 * Lists arc-direction swap candidates in an editable grid where the user ticks which ones to
 * apply. On Apply, the ticked candidates' line numbers are stored in SelectedLineNumbers and the
 * dialog returns true. A caller-supplied delegate jumps the editor to the selected candidate's
 * line. A right-click first selects the row under the cursor so a context command acts on that
 * row. A status line shows ticked versus total candidates.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NcCodeEditor.Services;

namespace NcCodeEditor;

public partial class ArcDirectionPreviewWindow : Window
{
    private readonly ObservableCollection<ArcDirectionSwapCandidate> _candidates;
    private readonly Action<int> _showLineInEditor;
    /// <summary>
    /// Stays empty unless Apply was clicked, so callers should read it only after a true dialog
    /// result.
    /// </summary>
    internal IReadOnlyList<int> SelectedLineNumbers { get; private set; } = Array.Empty<int>();

    internal ArcDirectionPreviewWindow(
        IEnumerable<ArcDirectionSwapCandidate> candidates,
        Action<int> showLineInEditor)
    {
        InitializeComponent();
        _showLineInEditor = showLineInEditor;
        _candidates = new ObservableCollection<ArcDirectionSwapCandidate>(candidates);
        CandidatesGrid.ItemsSource = _candidates;
        // The count is recomputed on current-cell changes and after the bulk buttons. There is no
        // handler for each individual checkbox change.
        CandidatesGrid.CurrentCellChanged += (_, _) => UpdateStatus();
        UpdateStatus();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var candidate in _candidates)
            candidate.IsSelected = true;
        // Refresh makes the grid re-read IsSelected on every row after the values were set
        // directly in code.
        CandidatesGrid.Items.Refresh();
        UpdateStatus();
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var candidate in _candidates)
            candidate.IsSelected = false;
        CandidatesGrid.Items.Refresh();
        UpdateStatus();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // CommitEdit pushes a checkbox still in edit mode into its candidate before the selection
        // is read. Without it, the last click could be missed.
        CandidatesGrid.CommitEdit();
        SelectedLineNumbers = _candidates
            .Where(candidate => candidate.IsSelected)
            .Select(candidate => candidate.LineNumber)
            .ToList();
        DialogResult = true;
    }

    private void ShowInEditor_Click(object sender, RoutedEventArgs e)
    {
        if (CandidatesGrid.SelectedItem is not ArcDirectionSwapCandidate candidate)
            return;

        _showLineInEditor(candidate.LineNumber);
    }

    private void CandidatesGrid_PreviewMouseRightButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        // OriginalSource is the innermost element hit, such as a cell's text, so the containing
        // row has to be found by walking up.
        var row = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row is null)
            return;

        CandidatesGrid.SelectedItem = row.Item;
        CandidatesGrid.CurrentItem = row.Item;
        row.IsSelected = true;
    }

    /// <summary>
    /// Walks up from the element to the nearest ancestor of type T; text runs, which are not
    /// visuals, are left through their logical parent.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null and not T)
            element = element is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        return element as T;
    }

    private void UpdateStatus() =>
        SelectionStatus.Text =
            $"{_candidates.Count(candidate => candidate.IsSelected)} / {_candidates.Count} " +
            LocalizationService.Text("Sätze ausgewählt");
}
