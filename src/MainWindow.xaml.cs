/*
 * Main window of an NC-code editor that keeps AvalonEdit documents in tabs. A file from the open
 * dialog or a path list becomes a DocumentTab whose editor, panel and header are built here; the
 * DocumentTab is kept in _documents and its TabItem in DocumentsTab. Each tab's Tag is its model
 * (document, comparison, channel viewer, help or home), and ActiveDocument and ActiveSearchEditor
 * read that Tag. A Start tab exists only while another workspace tab is open. Saved or opened
 * files get an external-change monitor that can reload them. Changes to tabs, dirty state or
 * selection end in UpdateWindowState, which sets the title, status text and search panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using Microsoft.Win32;
using NcCodeEditor.Models;
using NcCodeEditor.Services;

namespace NcCodeEditor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once in the constructor; its font, highlighting and favourite-function choices are
    /// applied to each editor and panel when it is created.
    /// </summary>
    private readonly EditorSettings _settings;
    /// <summary>
    /// Holds only plain document tabs. Comparison, channel-viewer, help and home tabs live in
    /// DocumentsTab.Items alone, so duplicate-path checks and dirty prompts over this list do not
    /// reach them.
    /// </summary>
    private readonly List<DocumentTab> _documents = new();
    /// <summary>
    /// Single Start tab model; its Tab is non-null only while the Start page is shown as a tab
    /// rather than in WorkspaceGrid.
    /// </summary>
    private readonly HomeTab _homeTab = new();
    private readonly HelpTab _helpTab = new();
    /// <summary>
    /// Read by Window_Closing; nothing in the program sets it so far.
    /// </summary>
    private bool _shutdownForUpdate;
    /// <summary>
    /// Numbers new untitled documents; it is pre-incremented and never decremented, so the first is
    /// 1 and numbers are not reused after a close.
    /// </summary>
    private int _newDocumentCount;

    /// <summary>
    /// Settings must be loaded before anything below reads _settings. The three window-level
    /// bindings (Ctrl+F, Ctrl+H, Ctrl+P) work on whichever tab is selected.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _settings = SettingsService.Load();
        RestoreWindowPlacement();
        InputBindings.Add(new KeyBinding(new Infrastructure.RelayCommand(_ => ShowSearch(false)), Key.F, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Infrastructure.RelayCommand(_ => ShowSearch(true)), Key.H, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Infrastructure.RelayCommand(_ => PrintCurrentView()), Key.P, ModifierKeys.Control));
        RefreshRecentItems();
        UpdateLicenseStatus();
        UpdateWindowState();
    }

    /// <summary>
    /// Null whenever the selected tab is the Start, help, comparison or channel-viewer tab, so
    /// document-only commands do nothing there.
    /// </summary>
    private DocumentTab? ActiveDocument => (DocumentsTab.SelectedItem as TabItem)?.Tag as DocumentTab;

    private TextEditor? Editor => ActiveDocument?.Editor;

    /// <summary>
    /// The editor that search, copy and paste act on: the plain editor, else the last focused
    /// editor of a comparison or channel viewer, else its first one.
    /// </summary>
    private TextEditor? ActiveSearchEditor => (DocumentsTab.SelectedItem as TabItem)?.Tag switch
    {
        DocumentTab document => document.Editor,
        WorkspaceTab workspace => workspace.LastActiveEditor ?? workspace.Editors.FirstOrDefault(),
        _ => null
    };

    private void CreateNewDocument()
    {
        // The counter is bumped inside the title, so the first new document gets the localized
        // untitled text followed by 1, the next by 2.
        var document = new DocumentTab(null, $"{LocalizationService.Text("Unbenannt")} {++_newDocumentCount}", _settings);
        document.Editor = CreateEditor(document);
        AddTab(document);
    }

    /// <summary>
    /// An edit marks the document dirty unless the program is setting the text itself (Loading).
    /// </summary>
    private TextEditor CreateEditor(DocumentTab document)
    {
        var editor = new TextEditor
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // The document's highlighter runs as a line transformer on every visible line, so
        // ApplySettings only has to update it and redraw.
        editor.TextArea.TextView.LineTransformers.Add(document.Highlighter);
        ApplySettings(editor, document.Highlighter);
        editor.TextChanged += (_, _) =>
        {
            // Returning once the document is already dirty keeps the header from being rebuilt on
            // every keystroke; only the first edit after load or save changes it.
            if (document.Loading || document.IsDirty) return;
            document.IsDirty = true;
            UpdateTabHeader(document);
        };
        editor.TextArea.Caret.PositionChanged += (_, _) => UpdatePosition();
        ConfigureEditorFavoriteShortcuts(document, editor);
        return editor;
    }

    /// <summary>
    /// Order matters: the tab must be in DocumentsTab before EnsureHomeTab, whose check looks for a
    /// document tab, and before it is selected.
    /// </summary>
    private void AddTab(DocumentTab document)
    {
        _documents.Add(document);
        document.Tab = new TabItem { Tag = document, Content = CreateDocumentEditorPanel(document) };
        DocumentsTab.Items.Add(document.Tab);
        EnsureHomeTab();
        DocumentsTab.SelectedItem = document.Tab;
        UpdateTabHeader(document);
        // Focus is deferred to Loaded priority so the editor is already in the visual tree when it
        // takes keyboard focus.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => document.Editor.Focus());
    }

    /// <summary>
    /// The title and path above the editor, with the save disk and the chosen favourite functions
    /// as buttons beside it. The editor is a direct child of the returned panel.
    /// </summary>
    private FrameworkElement CreateDocumentEditorPanel(DocumentTab document)
    {
        document.EditorTitle = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextPrimary") };
        document.EditorPath = new TextBlock { FontSize = 10.5, Foreground = (Brush)FindResource("TextSecondary"), TextTrimming = TextTrimming.CharacterEllipsis };
        var saveButton = new Button { Content = CreateSaveIcon(), ToolTip = LocalizationService.Text("Speichern"), Width = 30, Height = 28, Padding = new Thickness(6) };
        saveButton.Click += (_, _) => SaveDocument(false, document);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { saveButton } };
        // Buttons follow the order of FavoriteEditorFunctions; an entry with no action in
        // GetEditorFavoriteAction or no named definition in SettingsWindow.FavoriteFunctions gets
        // no button.
        foreach (var function in _settings.FavoriteEditorFunctions)
        {
            var action = GetEditorFavoriteAction(document, function);
            var definition = SettingsWindow.FavoriteFunctions.FirstOrDefault(item => item.Name == function);
            if (action == null || definition.Name == null) continue;
            var button = new Button { Content = definition.Symbol, ToolTip = LocalizationService.Text(definition.Label), Width = 30, Height = 28, Margin = new Thickness(5, 0, 0, 0) };
            button.Click += (_, _) => action();
            buttons.Children.Add(button);
        }

        // Buttons are docked right and added before the title stack, so the title takes the
        // remaining width and its path text is trimmed with an ellipsis when space runs out.
        var header = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        header.Children.Add(buttons);
        header.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { document.EditorTitle, document.EditorPath } });
        var headerBorder = new Border
        {
            Background = (Brush)FindResource("SurfaceAlt"),
            BorderBrush = (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 8, 12, 8),
            Child = header
        };
        DockPanel.SetDock(headerBorder, Dock.Top);
        var panel = new DockPanel();
        panel.Children.Add(headerBorder);
        // The editor is the last child of a DockPanel, so it fills everything below the header.
        panel.Children.Add(document.Editor);
        return panel;
    }

    /// <summary>
    /// Scrolls the editor to the vertical offset in a short animation, once its visual lines are
    /// valid; a null offset leaves the view where it is. Nothing in the editors is highlighted
    /// while they scroll, so suppressHighlightDuringAnimation has nothing to switch off.
    /// </summary>
    private static void ApplySmoothScrollWhenStable(TextEditor editor, double? offset, bool suppressHighlightDuringAnimation = false)
    {
        // The target offset is captured here so the deferred retry below uses the same value.
        if (offset is not { } target) return;
        var textView = editor.TextArea.TextView;
        // While layout is pending, the handler waits for a VisualLinesChanged with valid lines,
        // unsubscribes itself and calls this method again; then the branch below runs.
        if (!textView.VisualLinesValid)
        {
            EventHandler? waitForLayout = null;
            waitForLayout = (_, _) =>
            {
                if (!textView.VisualLinesValid) return;
                textView.VisualLinesChanged -= waitForLayout;
                ApplySmoothScrollWhenStable(editor, target, suppressHighlightDuringAnimation);
            };
            textView.VisualLinesChanged += waitForLayout;
            return;
        }

        // One step per rendered frame: with start 0 and target 400 the offsets are 50, 100, up to
        // 400 on frame 8, after which the handler removes itself.
        const int Frames = 8;
        var start = editor.VerticalOffset;
        var frame = 0;
        EventHandler? animate = null;
        animate = (_, _) =>
        {
            frame++;
            editor.ScrollToVerticalOffset(start + (target - start) * frame / Frames);
            if (frame == Frames) CompositionTarget.Rendering -= animate;
        };
        CompositionTarget.Rendering += animate;
    }

    /// <summary>
    /// Clears the editor's bindings first so calling this again with changed settings does not
    /// stack old shortcuts. A favourite without a shortcut text, with text that does not parse as a
    /// KeyGesture, or without an action is skipped.
    /// </summary>
    private void ConfigureEditorFavoriteShortcuts(DocumentTab document, TextEditor? targetEditor = null)
    {
        var editor = targetEditor ?? document.Editor;
        editor.InputBindings.Clear();
        foreach (var function in _settings.FavoriteEditorFunctions)
        {
            if (!_settings.FavoriteEditorShortcuts.TryGetValue(function, out var gestureText) || string.IsNullOrWhiteSpace(gestureText))
                continue;
            KeyGesture? gesture;
            // KeyGestureConverter throws for unsupported or malformed text; only those two
            // exception types are caught, and the entry is skipped.
            try { gesture = new KeyGestureConverter().ConvertFromInvariantString(gestureText) as KeyGesture; }
            catch (Exception exception) when (exception is NotSupportedException or ArgumentException) { continue; }
            if (gesture == null)
                continue;
            var action = GetEditorFavoriteAction(document, function);
            if (action != null)
            {
                editor.InputBindings.Add(new KeyBinding(new Infrastructure.RelayCommand(_ => action()), gesture));
            }
        }
    }
    /// <summary>
    /// Maps a favourite name to its command; unknown names give null, which both the panel builder
    /// and the shortcut setup treat as nothing to offer. Undo and Redo check CanUndo and CanRedo
    /// first.
    /// </summary>
    private Action? GetEditorFavoriteAction(DocumentTab document, string function) => function switch
    {
        "InvertCoordinates" => ActionsFor(document).InvertCoordinates,
        "SwapArcDirection" => ActionsFor(document).SwapArcDirection,
        "CreateEngraving" => ActionsFor(document).CreateEngraving,
        "Find" => ActionsFor(document).ShowFind,
        "Replace" => ActionsFor(document).ShowReplace,
        "Undo" => () => { if (document.Editor.CanUndo) document.Editor.Undo(); },
        "Redo" => () => { if (document.Editor.CanRedo) document.Editor.Redo(); },
        "Copy" => () => document.Editor.Copy(),
        "Paste" => () => document.Editor.Paste(),
        "Cut" => () => document.Editor.Cut(),
        _ => null
    };

    /// <summary>
    /// A new DocumentActions is made for each call, carrying this window and the given document as
    /// its fields.
    /// </summary>
    private DocumentActions ActionsFor(DocumentTab document) => new() { window = this, document = document };

    /// <summary>
    /// Sets font, wrapping and line numbers from _settings, then updates the highlighter.
    /// </summary>
    private void ApplySettings(TextEditor editor, NcHighlightingTransformer highlighter)
    {
        editor.FontFamily = new FontFamily(_settings.FontFamily);
        editor.FontSize = _settings.FontSize;
        editor.WordWrap = _settings.WordWrap;
        editor.ShowLineNumbers = _settings.ShowLineNumbers;
        highlighter.Update(_settings);
        // Redraw makes lines that are already rendered pick up the highlighter's new settings.
        editor.TextArea.TextView.Redraw();
    }

    private void OpenDocuments()
    {
        var dialog = new OpenFileDialog
        {
            Title = "NC-Code öffnen",
            Multiselect = true,
            Filter = "NC-Dateien|*.nc;*.tap;*.cnc;*.gcode;*.mpf;*.spf;*.dnc;*.prg;*.h|HEIDENHAIN-Dateien|*.h|Textdateien|*.txt|Alle Dateien|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var file in dialog.FileNames)
            OpenDocumentFile(file);
    }

    /// <summary>
    /// Blank entries are dropped, the rest made absolute, missing files skipped and
    /// case-insensitive duplicates reduced to the first, so "a.nc" and "A.NC" open one tab.
    /// </summary>
    public void OpenFiles(IEnumerable<string> fileNames)
    {
        foreach (var path in fileNames
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            OpenDocumentFile(path);
        }
    }

    /// <summary>
    /// Only blank entries are removed and the rest made absolute; files are neither checked for
    /// existence nor de-duplicated here, and the order given is kept.
    /// </summary>
    public void OpenComparisonFiles(IEnumerable<string> fileNames)
    {
        var paths = fileNames
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .ToArray();
        OpenComparison(paths);
    }

    private void OpenDocumentFile(string fileName)
    {
        // Paths compare case-insensitively, so reopening an open file only selects its tab and
        // moves it up in the recent list.
        var existing = _documents.FirstOrDefault(d => d.FilePath != null && string.Equals(d.FilePath, fileName, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            DocumentsTab.SelectedItem = existing.Tab;
            AddRecentFile(fileName);
            return;
        }
        try
        {
            // Loading stays true while the text is set, so the TextChanged handler from
            // CreateEditor does not mark the new document dirty.
            var document = new DocumentTab(fileName, Path.GetFileName(fileName), _settings) { Loading = true };
            document.Editor = CreateEditor(document);
            // If reading throws, the document has not been passed to AddTab yet, so no tab or
            // _documents entry is left behind and only the error box appears.
            document.Editor.Text = NcFileService.ReadText(fileName);
            document.Editor.CaretOffset = 0;
            document.Loading = false;
            document.IsDirty = false;
            AddTab(document);
            StartDocumentMonitoring(document);
            AddRecentFile(fileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"{fileName}\n\n{ex.Message}", "Datei konnte nicht geöffnet werden", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Any previous monitor is disposed first so one document never has two. Documents without a
    /// path get no monitor.
    /// </summary>
    private void StartDocumentMonitoring(DocumentTab document)
    {
        document.ExternalFileMonitor?.Dispose();
        if (string.IsNullOrWhiteSpace(document.FilePath)) return;
        document.ExternalFileMonitor = new ExternalFileMonitor(document.FilePath, () =>
        {
            // The callback may fire after the tab was closed; then it does nothing.
            if (document.Tab == null || !DocumentsTab.Items.Contains(document.Tab)) return;
            DocumentsTab.SelectedItem = document.Tab;
            var unsaved = document.IsDirty ? "\n\n" + LocalizationService.Text("Nicht gespeicherte Änderungen im Editor werden beim Neuladen verworfen.") : string.Empty;
            // Declining keeps the editor text and dirty flag as they were.
            if (!ConfirmReloadAfterExternalChange(document.DisplayName, unsaved) || string.IsNullOrWhiteSpace(document.FilePath)) return;
            try
            {
                var selectionOffset = document.Editor.CaretOffset;
                document.Loading = true;
                document.Editor.Text = NcFileService.ReadText(document.FilePath);
                // The caret keeps its old offset, clamped to the new length: caret 500 in a
                // reloaded text of 320 characters ends at 320.
                document.Editor.CaretOffset = Math.Min(selectionOffset, document.Editor.Document.TextLength);
                document.Loading = false;
                document.IsDirty = false;
                UpdateTabHeader(document);
                UpdateWindowState();
            }
            catch (Exception ex)
            {
                // Loading is reset on failure too; if it stayed true, later edits would never mark
                // the document dirty.
                document.Loading = false;
                MessageBox.Show(this, ex.Message, LocalizationService.Text("Datei konnte nicht neu geladen werden"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        });
        UpdateExternalFileMonitoring(false);
    }

    /// <summary>
    /// Asks whether to load a file that another program changed; unsavedWarning, when not empty,
    /// says which edits the reload would discard.
    /// </summary>
    private bool ConfirmReloadAfterExternalChange(string fileName, string unsavedWarning) =>
        MessageBox.Show(this,
            $"{LocalizationService.Text("Die Datei wurde außerhalb von NCEdit geändert.")}\n\n{fileName}{unsavedWarning}\n\n" + LocalizationService.Text("Neue Version jetzt laden?"),
            LocalizationService.Text("Datei extern geändert"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// Returns true only after a successful write; a cancelled dialog or a failed write returns
    /// false, which ConfirmClose uses to keep the tab open.
    /// </summary>
    private bool SaveDocument(bool saveAs = false, DocumentTab? document = null)
    {
        document ??= ActiveDocument;
        if (document == null) return false;
        var path = document.FilePath;
        // An untitled document offers its display name without "*" plus ".nc"; a saved file offers
        // its current file name.
        if (saveAs || string.IsNullOrEmpty(path))
        {
            var dialog = new SaveFileDialog
            {
                Title = "NC-Code speichern",
                Filter = "NC-Dateien|*.nc;*.dnc;*.prg|DNC-Datei|*.dnc|PRG-Datei|*.prg|HEIDENHAIN-Datei|*.h|G-Code|*.gcode|Textdatei|*.txt|Alle Dateien|*.*",
                FileName = path == null ? document.DisplayName.Replace("*", "") + ".nc" : Path.GetFileName(path)
            };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        try
        {
            NcFileService.WriteText(path, document.Editor.Text);
            document.FilePath = path;
            document.DisplayName = Path.GetFileName(path);
            document.IsDirty = false;
            // Save As can change the path, so the monitor is rebuilt for it; a plain save keeps
            // the path and informs the existing monitor instead.
            if (saveAs || document.ExternalFileMonitor == null) StartDocumentMonitoring(document);
            else document.ExternalFileMonitor.AcknowledgeCurrentState();
            UpdateTabHeader(document);
            UpdateWindowState();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Datei konnte nicht gespeichert werden", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Clean documents close without asking. The tab is selected first so the user sees which file
    /// the question is about.
    /// </summary>
    private bool ConfirmClose(DocumentTab document)
    {
        if (!document.IsDirty) return true;
        DocumentsTab.SelectedItem = document.Tab;
        var result = MessageBox.Show(this, $"Änderungen an „{document.DisplayName}“ speichern?", "Ungespeicherte Änderungen",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes closes only if the save succeeds, No closes without saving, and Cancel or closing
        // the box keeps the tab.
        return result == MessageBoxResult.Yes ? SaveDocument(false, document) : result == MessageBoxResult.No;
    }

    /// <summary>
    /// Help, comparison and channel-viewer tabs are handled before plain documents; the Start tab
    /// matches none of these branches and stays open.
    /// </summary>
    private void CloseActiveTab()
    {
        if (DocumentsTab.SelectedItem is TabItem { Tag: HelpTab })
        {
            CloseHelp();
            return;
        }
        // Workspace tabs have no save step here: a dirty one asks only whether to discard its
        // changes, then disposes each of its file monitors.
        if (DocumentsTab.SelectedItem is TabItem { Tag: CompareTab compare })
        {
            if (!ConfirmCloseWorkspaceTab(compare.DisplayName, compare.IsDirty)) return;
            foreach (var monitor in compare.ExternalFileMonitors) monitor.Dispose();
            DocumentsTab.Items.Remove(compare.Tab);
            UpdateWindowState();
            return;
        }
        if (DocumentsTab.SelectedItem is TabItem { Tag: ChannelViewerTab channelViewer })
        {
            if (!ConfirmCloseWorkspaceTab(channelViewer.DisplayName, channelViewer.IsDirty)) return;
            foreach (var monitor in channelViewer.ExternalFileMonitors) monitor.Dispose();
            DocumentsTab.Items.Remove(channelViewer.Tab);
            UpdateWindowState();
            return;
        }
        var document = ActiveDocument;
        if (document == null) return;
        CloseDocument(document);
    }
    /// <summary>
    /// The monitor is disposed before the tab goes so its reload callback cannot run for a closed
    /// document.
    /// </summary>
    private void CloseDocument(DocumentTab document)
    {
        if (!ConfirmClose(document)) return;
        document.ExternalFileMonitor?.Dispose();
        _documents.Remove(document);
        DocumentsTab.Items.Remove(document.Tab);
        UpdateWindowState();
    }
    private bool ConfirmCloseWorkspaceTab(string displayName, bool isDirty)
    {
        if (!isDirty) return true;
        return MessageBox.Show(this, $"„{displayName}“ enthält ungespeicherte Änderungen.\n\nTrotzdem schließen und Änderungen verwerfen?",
            "Ungespeicherte Änderungen", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Works in comparison and channel viewers too, through ActiveSearchEditor. A read-only editor
    /// never shows the replace row and gets a status hint instead.
    /// </summary>
    private void ShowSearch(bool replace)
    {
        var editor = ActiveSearchEditor;
        if (editor == null) return;
        SearchPanel.Visibility = Visibility.Visible;
        ReplaceRow.Visibility = replace && !editor.IsReadOnly ? Visibility.Visible : Visibility.Collapsed;
        // A non-blank selection becomes the search text; otherwise the previous search text stays.
        if (!string.IsNullOrWhiteSpace(editor.SelectedText)) FindTextBox.Text = editor.SelectedText;
        SearchStatusText.Text = replace && editor.IsReadOnly ? "Im Vergleich ist nur Suchen möglich" : string.Empty;
        FindTextBox.Focus();
        FindTextBox.SelectAll();
    }
    /// <summary>
    /// Returns null for an empty search box, which makes find and replace do nothing.
    /// </summary>
    private Regex? CreateSearchRegex()
    {
        if (string.IsNullOrEmpty(FindTextBox.Text)) return null;
        // The text is escaped, so it is matched literally: "X1.5" finds only that text and the dot
        // matches no other character.
        var pattern = Regex.Escape(FindTextBox.Text);
        // With whole word on, "G1" matches in "G1 X0" but not inside "G10".
        if (WholeWordCheckBox.IsChecked == true) pattern = $@"\b{pattern}\b";
        return new Regex(pattern, MatchCaseCheckBox.IsChecked == true ? RegexOptions.None : RegexOptions.IgnoreCase);
    }
    private bool FindNext()
    {
        var editor = ActiveSearchEditor;
        var regex = CreateSearchRegex();
        if (editor == null || regex == null) return false;
        // Searching starts after the current selection, clamped to the text length, so repeated
        // calls step through successive matches.
        var start = Math.Min(editor.SelectionStart + editor.SelectionLength, editor.Text.Length);
        var match = regex.Match(editor.Text, start);
        // Wraps once to the start: in "G1 G1" with the second match selected, start is 5, nothing
        // is found, and the search restarts at 0 and selects the first match.
        if (!match.Success && start > 0) match = regex.Match(editor.Text, 0);
        if (!match.Success)
        {
            SearchStatusText.Text = "Kein Treffer";
            return false;
        }
        editor.Select(match.Index, match.Length);
        var line = editor.Document.GetLineByOffset(match.Index).LineNumber;
        editor.ScrollToLine(line);
        SearchStatusText.Text = $"Zeile {line}";
        FindTextBox.Focus();
        return true;
    }
    /// <summary>
    /// Replaces only when the selection is exactly one match; otherwise the first call just finds
    /// and selects the next match, and a second call replaces it.
    /// </summary>
    private void ReplaceOne()
    {
        var editor = ActiveSearchEditor;
        var regex = CreateSearchRegex();
        if (editor == null || regex == null || editor.IsReadOnly) return;
        // The first match must span the whole selection, so selecting "G10" while searching for
        // "G1" does not count as a match.
        if (editor.SelectionLength == 0 || !regex.IsMatch(editor.SelectedText) || regex.Match(editor.SelectedText).Length != editor.SelectedText.Length)
        {
            if (!FindNext()) return;
        }
        editor.Document.Replace(editor.SelectionStart, editor.SelectionLength, ReplaceTextBox.Text);
        // Moves straight on to the next match, so repeated calls replace matches one by one.
        FindNext();
    }
    /// <summary>
    /// Does nothing in read-only editors. The status shows the count even when it is zero.
    /// </summary>
    private void ReplaceAll()
    {
        var editor = ActiveSearchEditor;
        var regex = CreateSearchRegex();
        if (editor == null || regex == null || editor.IsReadOnly) return;
        var count = regex.Matches(editor.Text).Count;
        // Every "$" is doubled so the replacement text is inserted literally rather than read as a
        // group reference; "$1" stays "$1" in the result. Count is taken first because Replace
        // does not return it. The document's text is replaced as one edit, so Undo takes the
        // replacement back and earlier edits stay on the undo stack.
        if (count > 0) editor.Document.Replace(0, editor.Document.TextLength, regex.Replace(editor.Text, ReplaceTextBox.Text.Replace("$", "$$")));
        SearchStatusText.Text = $"{count} Ersetzung(en)";
    }

    /// <summary>
    /// Updates the panel title, the path line and the tab header for one document; the path line is
    /// hidden for untitled documents.
    /// </summary>
    private void UpdateTabHeader(DocumentTab document)
    {
        if (document.EditorTitle != null) document.EditorTitle.Text = (document.IsDirty ? "● " : string.Empty) + document.DisplayName;
        if (document.EditorPath != null)
        {
            document.EditorPath.Text = document.FilePath ?? string.Empty;
            document.EditorPath.ToolTip = document.FilePath;
            document.EditorPath.Visibility = string.IsNullOrWhiteSpace(document.FilePath) ? Visibility.Collapsed : Visibility.Visible;
        }
        if (document.Tab != null)
        {
            // The header is rebuilt on each call, with a fresh close button; long names are
            // trimmed at 255 pixels while the tooltip shows the full name.
            var label = new TextBlock { Text = (document.IsDirty ? "● " : string.Empty) + document.DisplayName, ToolTip = document.DisplayName, MaxWidth = 255, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            var close = new Button
            {
                Content = "×", ToolTip = "Tab schließen", Tag = document,
                FontSize = 17, FontWeight = FontWeights.SemiBold, Padding = new Thickness(5, 0, 5, 1), Margin = new Thickness(9, 0, 0, 0),
                BorderThickness = new Thickness(0), Background = Brushes.Transparent
            };
            // The close button's Tag carries the document for TabCloseButton_Click.
            close.Click += TabCloseButton_Click;
            document.Tab.Header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { label, close } };
        }
        // Window title and status follow only the selected tab, so background documents do not
        // change them.
        if (document == ActiveDocument) UpdateWindowState();
    }

    /// <summary>
    /// Called after every tab, selection or dirty change; it shows or removes the Start tab and
    /// sets panels, title, status text and menu state from the selected tab.
    /// </summary>
    private void UpdateWindowState()
    {
        var document = ActiveDocument;
        var compare = DocumentsTab.SelectedItem is TabItem { Tag: CompareTab c } ? c : null;
        var channelViewer = DocumentsTab.SelectedItem is TabItem { Tag: ChannelViewerTab cv } ? cv : null;
        var homeIsActive = DocumentsTab.SelectedItem is TabItem { Tag: HomeTab };
        // Any document, comparison, channel-viewer or help tab counts as a workspace; with none
        // left, the Start tab is removed and the Start page returns to WorkspaceGrid.
        var hasWorkspace = DocumentsTab.Items.OfType<TabItem>().Any(tab => tab.Tag is DocumentTab or CompareTab or ChannelViewerTab or HelpTab);
        if (hasWorkspace) EnsureHomeTab(); else RemoveHomeTab();
        StartPage.Visibility = Visibility.Visible;
        EditorContainer.Visibility = hasWorkspace ? Visibility.Visible : Visibility.Collapsed;
        // The search panel is hidden when there is no workspace, on the Start tab, or when the
        // selected tab has no searchable editor.
        if (!hasWorkspace || homeIsActive || ActiveSearchEditor == null) SearchPanel.Visibility = Visibility.Collapsed;
        Title = document == null ? "NC-Code Editor" : $"{(document.IsDirty ? "*" : string.Empty)}{document.DisplayName} – NC-Code Editor";
        // Later assignments win, so a selected comparison or channel viewer replaces the document
        // title set above.
        if (compare != null) Title = $"{(compare.IsDirty ? "*" : string.Empty)}{compare.DisplayName} – NC-Code Editor";
        if (channelViewer != null) Title = $"{(channelViewer.IsDirty ? "*" : string.Empty)}{channelViewer.DisplayName} – NC-Code Editor";
        // A saved document shows its full path, a workspace tab its name, an untitled document its
        // display name, and nothing selected shows "Start".
        FileStatusText.Text = document?.FilePath ?? compare?.DisplayName ?? channelViewer?.DisplayName ?? document?.DisplayName ?? "Start";
        EditorFunctionsMenuItem.IsEnabled = document != null;
        UpdatePosition();
    }

    /// <summary>
    /// Returns early when the Start tab already exists or no workspace tab is open, so repeated
    /// calls add at most one.
    /// </summary>
    private void EnsureHomeTab()
    {
        if (_homeTab.Tab != null || !DocumentsTab.Items.OfType<TabItem>().Any(tab => tab.Tag is DocumentTab or CompareTab or ChannelViewerTab or HelpTab)) return;
        // StartPage can have only one parent, so it is taken out of WorkspaceGrid before becoming
        // the tab's content; the tab goes at index 0.
        if (WorkspaceGrid.Children.Contains(StartPage)) WorkspaceGrid.Children.Remove(StartPage);
        var tab = new TabItem { Header = "⌂  Start", Content = StartPage, Tag = _homeTab, ToolTip = "Startseite öffnen" };
        _homeTab.Tab = tab;
        DocumentsTab.Items.Insert(0, tab);
    }
    private void RemoveHomeTab()
    {
        if (_homeTab.Tab == null) return;
        var tab = _homeTab.Tab;
        _homeTab.Tab = null;
        // Content is cleared before StartPage is returned to WorkspaceGrid, since it cannot be the
        // tab's content and a grid child at once.
        tab.Content = null;
        DocumentsTab.Items.Remove(tab);
        if (!WorkspaceGrid.Children.Contains(StartPage))
            WorkspaceGrid.Children.Add(StartPage);
    }

    /// <summary>
    /// Only one help tab exists; a second call just selects it.
    /// </summary>
    private void OpenHelp()
    {
        if (_helpTab.Tab != null)
        {
            DocumentsTab.SelectedItem = _helpTab.Tab;
            return;
        }
        var close = new Button
        {
            Content = "×",
            ToolTip = LocalizationService.Text("Hilfe schließen"),
            Margin = new Thickness(9, 0, 0, 0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(3, 0, 3, 0)
        };
        // Marking the click handled keeps it from reaching the tab header.
        close.Click += (_, e) =>
        {
            e.Handled = true;
            CloseHelp();
        };
        var header = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children = { new TextBlock { Text = "?  " + LocalizationService.Text("Hilfe"), VerticalAlignment = VerticalAlignment.Center }, close }
        };
        var tab = new TabItem { Header = header, Content = CreateHelpPage(), Tag = _helpTab };
        _helpTab.Tab = tab;
        DocumentsTab.Items.Add(tab);
        EnsureHomeTab();
        DocumentsTab.SelectedItem = tab;
        UpdateWindowState();
    }
    /// <summary>
    /// Clears _helpTab.Tab before removing the tab, so a later OpenHelp builds a new one.
    /// </summary>
    private void CloseHelp()
    {
        if (_helpTab.Tab == null) return;
        var tab = _helpTab.Tab;
        _helpTab.Tab = null;
        DocumentsTab.Items.Remove(tab);
        UpdateWindowState();
    }
}
