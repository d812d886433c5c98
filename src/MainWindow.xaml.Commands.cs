/*
 * Holds the main window's command handlers and the help page. Menu and toolbar clicks are routed
 * to the active view, which is either a plain editor document or a comparison or channel viewer
 * tab; undo, redo, save and print each pick their target by checking the selected tab's Tag. The
 * editor tools (coordinate inversion, arc direction swap, engraving) take the text from a dialog
 * or service and write it back into the active AvalonEdit document, keeping the caret and
 * selection inside the new text. Changes to settings, recent items and window placement are
 * written through SettingsService, both after dialogs and when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using Microsoft.Win32;
using NcCodeEditor.Models;
using NcCodeEditor.Services;
using NcCodeEditor.Licensing;

namespace NcCodeEditor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the help page as a column of titled cards. Every title and text is a German string
    /// passed to LocalizationService.Text, so the German wording doubles as the lookup key and must
    /// match the translation entries exactly.
    /// </summary>
    private FrameworkElement CreateHelpPage()
    {
        // MaxWidth keeps lines readable on wide windows; the margins give the page padding inside
        // the scroll viewer.
        var page = new StackPanel
        {
            MaxWidth = 980,
            Margin = new Thickness(38, 30, 38, 44)
        };

        page.Children.Add(new TextBlock
        {
            Text = LocalizationService.Text("NCEdit Benutzerhandbuch"),
            FontSize = 30,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimary")
        });
        page.Children.Add(new TextBlock
        {
            Text = LocalizationService.Text("Kurzanleitung für den NC-Code Editor und seine wichtigsten Funktionen."),
            FontSize = 15,
            Foreground = (Brush)FindResource("TextSecondary"),
            Margin = new Thickness(0, 6, 0, 24)
        });

        // Each call appends one card to the page, so the order of these calls is the order shown
        // to the user.
        AddHelpSection(page,
            "Erste Schritte",
            "Auf der Startseite können Sie ein neues NC-Programm erstellen, vorhandene Dateien öffnen, zwei Programme vergleichen oder zwei bis vier Programme im Channel Viewer anzeigen.");
        AddHelpSection(page,
            "Startargumente",
            "NCEdit kann von anderen Anwendungen, Verknüpfungen oder der Kommandozeile gestartet werden. Ein einzelner Dateipfad öffnet das Programm im normalen Editor: NcCodeEditor.exe \"C:\\Programme\\Teil.nc\". Für einen direkten Vergleich verwenden Sie: NcCodeEditor.exe --compare \"C:\\Programme\\Links.nc\" \"C:\\Programme\\Rechts.nc\". Alternativ werden -compare, /compare und --vergleich unterstützt. Dateipfade mit Leerzeichen müssen in Anführungszeichen stehen.");
        AddHelpSection(page,
            "NC-Programme bearbeiten",
            "Der Editor hebt NC-Befehle, Satznummern, Adressen, Zahlen und Kommentare farbig hervor. Die Diskette speichert das aktuelle Programm. Ein Punkt im Tab kennzeichnet ungespeicherte Änderungen.");
        AddHelpSection(page,
            "Suchen und Ersetzen",
            "Öffnen Sie die Suche mit Strg+F und Suchen/Ersetzen mit Strg+H. Mit Enter springen Sie zum nächsten Treffer. Groß-/Kleinschreibung und die Suche nach ganzen Wörtern können separat aktiviert werden.");
        AddHelpSection(page,
            "Vorzeichen von Koordinaten ändern",
            "Im normalen Editor können Sie unter Bearbeiten und Editorfunktionen die Zahlenwerte von X, Y und Z invertieren. Positive Werte werden negativ, negative Werte positiv. Kommentare werden dabei nicht verändert.");
        AddHelpSection(page,
            "Editor-Favoriten",
            "Im Einstellungsbereich Editor können häufig benötigte Editorfunktionen als Favoriten aktiviert werden. Die ausgewählten Funktionen erscheinen als Symbolknöpfe neben der Speicherdiskette und gelten nur für normale Editor-Tabs.");
        AddHelpSection(page,
            "Kreisrichtung tauschen",
            "Die Funktion Kreisrichtung tauschen wechselt im normalen Editor G2 mit G3, G02 mit G03 und bei HEIDENHAIN DR+ mit DR-. Kommentare bleiben unverändert und der Vorgang kann vollständig rückgängig gemacht werden.");
        AddHelpSection(page,
            "Gravurcode erzeugen",
            "Unter Editorfunktionen und Gravur erzeugen wählen Sie ISO oder HEIDENHAIN und geben Starthöhe, Gravurmitte, Graviertiefe, Schrifthöhe, Eintauchvorschub, Gravurvorschub und Text ein. Die Vorschau wird automatisch aktualisiert. Mit In Editor einfügen wird der zentrierte Gravurcode an der Cursorposition eingefügt.");
        AddHelpSection(page,
            "Programme vergleichen",
            "Wählen Sie zwei Dateien aus. Unterschiede werden nebeneinander dargestellt. Blaue Pfeile übernehmen einen Unterschied vollständig, der grüne Pfeil übernimmt einen markierten Textbereich. Schraffierte Zeilen sind nur Platzhalter und werden nicht als Leerzeilen gespeichert.");
        AddHelpSection(page,
            "Unwichtige Unterschiede",
            "In den Einstellungen können Leerzeichen, Leerzeilen und Kommentare beim Vergleich ignoriert werden. Über die Schaltfläche im Vergleichstab lassen sich diese Unterschiede trotzdem gelb anzeigen.");
        AddHelpSection(page,
            "Channel Viewer",
            "Der Channel Viewer zeigt zwei bis vier NC-Programme nebeneinander. Ohne aktive Synchronisationsansicht bleiben alle Programme bearbeitbar und können einzeln gespeichert werden.");
        AddHelpSection(page,
            "Kanäle synchronisieren",
            "Wählen Sie im Channel Viewer eine gespeicherte Synchronisationskonfiguration und anschließend Synchronisieren. Gemeinsame Synchronmarken werden ausgerichtet und gelb hervorgehoben; alle Kanäle scrollen gemeinsam.");
        AddHelpSection(page,
            "Drucken",
            "Strg+P öffnet die integrierte Druckvorschau. Gedruckt wird immer die aktuelle Ansicht: ein einzelnes Programm, ein Programmvergleich oder die Channel- beziehungsweise Synchronisationsansicht inklusive Hervorhebungen.");
        AddHelpSection(page,
            "Einstellungen",
            "Unter Allgemein ändern Sie Sprache, Schrift, Schriftgröße und Syntaxfarben. Programmvergleich enthält die Regeln für unwichtige Unterschiede. Unter Channel Viewer verwalten Sie Synchronisationskonfigurationen.");
        AddHelpSection(page,
            "Lizenz und Testmodus",
            "Das Schlüsselsymbol oben rechts öffnet die Lizenzierung. Dort können Sie den Anfrage-Key kopieren, einen Lizenzschlüssel eingeben oder eine Lizenz aus einer TXT-Datei importieren.");

        // Horizontal scrolling is disabled so the page is laid out at the viewer's width and the
        // wrapping description text breaks into lines instead of growing sideways.
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = (Brush)FindResource("AppBackground"),
            Content = page
        };
    }

    /// <summary>
    /// Adds one bordered card with an accent-colored title and a wrapping description. Both strings
    /// are localized here, so callers pass the German source text. All colors come from
    /// FindResource, so the keys must exist in the window's resources or the lookup throws.
    /// </summary>
    private void AddHelpSection(Panel parent, string germanTitle, string germanDescription)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = LocalizationService.Text(germanTitle),
            FontSize = 18,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Accent")
        });
        content.Children.Add(new TextBlock
        {
            Text = LocalizationService.Text(germanDescription),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
            Foreground = (Brush)FindResource("TextPrimary"),
            Margin = new Thickness(0, 7, 0, 0)
        });

        parent.Children.Add(new Border
        {
            Background = (Brush)FindResource("Surface"),
            BorderBrush = (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(20, 17, 20, 18),
            Margin = new Thickness(0, 0, 0, 12),
            Child = content
        });
    }

    private void UpdatePosition()
    {
        // Shows an empty status when no editor is active, for example on the start page or in a
        // comparison tab. Otherwise it shows the caret's one-based line and column.
        PositionStatusText.Text = Editor == null
            ? string.Empty
            : $"Zeile {Editor.TextArea.Caret.Line}, Spalte {Editor.TextArea.Caret.Column}";
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The language is read before the dialog opens because the dialog edits the same settings
        // object; after it closes, this copy is the only way to tell whether the language changed.
        var previousLanguage = _settings.Language;
        var window = new SettingsWindow(_settings) { Owner = this };
        // Only a confirmed dialog continues. Cancel returns before anything is saved or reapplied.
        if (window.ShowDialog() != true)
        {
            return;
        }

        SettingsService.Save(_settings);
        // The dialog hands back a new recent list, so the start page's entries are rebuilt from it.
        RefreshRecentItems();
        // Reapplies fonts, colors and favorite shortcuts to every open editor, because these are
        // set on each editor directly and do not update on their own.
        foreach (var document in _documents)
        {
            ApplySettings(document.Editor, document.Highlighter);
            ConfigureEditorFavoriteShortcuts(document);

            if (document.Tab != null)
            {
                // Der Editor darf beim Austausch des Tab-Inhalts nicht im
                // alten Panel verbleiben, sonst meldet WPF bereits geparentet.
                if (document.Editor.Parent is Panel parent)
                {
                    parent.Children.Remove(document.Editor);
                }

                // Clearing the content first detaches the old panel before the rebuilt panel takes
                // the same editor, which keeps the same editor instance and its undo history.
                document.Tab.Content = null;
                document.Tab.Content = CreateDocumentEditorPanel(document);
                // The header is rebuilt too, so the tab picks up the new settings.
                UpdateTabHeader(document);
            }
        }

        // Comparison and channel viewer tabs draw their own views, so each is asked to redraw
        // through its optional callback. Tabs without a callback are skipped.
        foreach (TabItem item in DocumentsTab.Items)
        {
            if (item.Tag is CompareTab comparisonTab)
            {
                comparisonTab.RefreshDisplay?.Invoke();
            }
            else if (item.Tag is ChannelViewerTab channelTab)
            {
                channelTab.RefreshDisplay?.Invoke();
            }
        }

        // The comparison ignores case, so a change that only differs in letter case does not
        // trigger the restart notice.
        if (!string.Equals(previousLanguage, _settings.Language, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this,
                LocalizationService.Text("Die neue Sprache wird nach einem Neustart der App vollständig angewendet."),
                LocalizationService.Text("Sprache geändert"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        // Status is refreshed after the dialog closes whether or not a license was entered,
        // because the dialog result is not checked.
        var window = new LicenseWindow(false) { Owner = this };
        window.ShowDialog();
        UpdateLicenseStatus();
    }

    private void UpdateLicenseStatus()
    {
        // Every state other than Licensed is shown as trial mode with the remaining days from the
        // same evaluation.
        var state = LicenseManager.Evaluate();
        if (state.State == LicenseState.Licensed)
        {
            LicenseButton.ToolTip = "Gültige Lizenz – dauerhaft aktiviert";
            LicenseStatusText.Text = "✓ Gültige Lizenz";
            // A licensed state gets a fixed color. The trial branch clears the local value so the
            // text falls back to its styled or inherited foreground.
            LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(79, 138, 91));
        }
        else
        {
            LicenseButton.ToolTip = $"Lizenz aktivieren – Testmodus: {state.TrialDaysRemaining} Tag(e)";
            LicenseStatusText.Text = $"Testmodus: {state.TrialDaysRemaining} Tage";
            LicenseStatusText.ClearValue(System.Windows.Controls.TextBlock.ForegroundProperty);
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // When the window closes for an update, no prompts are shown. Placement and settings are
        // still saved so they survive the restart.
        if (_shutdownForUpdate)
        {
            SaveWindowPlacement();
            SettingsService.Save(_settings);
            return;
        }

        // The loop runs over a copy, so it is not affected if a confirmation changes the document
        // list. The first refusal cancels the whole close, and nothing is saved in that case.
        foreach (var document in _documents.ToList())
        {
            if (!ConfirmClose(document))
            {
                e.Cancel = true;
                return;
            }
        }

        // Comparison and channel tabs are asked separately, using their own name and dirty flag. A
        // refusal on any tab stops the close just as for documents.
        foreach (var item in DocumentsTab.Items.OfType<TabItem>())
        {
            if (item.Tag is CompareTab comparisonTab
                && !ConfirmCloseWorkspaceTab(comparisonTab.DisplayName, comparisonTab.IsDirty))
            {
                e.Cancel = true;
                return;
            }

            if (item.Tag is ChannelViewerTab channelTab
                && !ConfirmCloseWorkspaceTab(channelTab.DisplayName, channelTab.IsDirty))
            {
                e.Cancel = true;
                return;
            }
        }

        // Placement is captured into the settings before the save, so the save includes the final
        // window size and position.
        SaveWindowPlacement();
        SettingsService.Save(_settings);
    }

    private void RestoreWindowPlacement()
    {
        WindowPlacementService.Restore(this, _settings);
    }

    private void SaveWindowPlacement()
    {
        WindowPlacementService.Capture(this, _settings);
    }

    private void DocumentsTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Passing true asks the newly selected tab's monitors to check their files right away, so
        // outside changes are noticed as soon as a tab is shown.
        UpdateExternalFileMonitoring(checkActiveImmediately: true);
        UpdateWindowState();
    }

    private void UpdateExternalFileMonitoring(bool checkActiveImmediately = false)
    {
        // The selected tab's Tag is compared by reference with each document and workspace tab.
        // Only the owner of the selected tab gets active monitors; every other monitor is set
        // inactive.
        object? selected = (DocumentsTab.SelectedItem as TabItem)?.Tag;
        foreach (var document in _documents)
        {
            document.ExternalFileMonitor?.SetActive(selected == document, checkActiveImmediately);
        }

        // A comparison or channel tab can watch several files, so all of its monitors are switched
        // together.
        foreach (var tab in DocumentsTab.Items.OfType<TabItem>())
        {
            if (tab.Tag is CompareTab comparisonTab)
            {
                bool isActive = selected == comparisonTab;
                foreach (var monitor in comparisonTab.ExternalFileMonitors)
                {
                    monitor.SetActive(isActive, checkActiveImmediately);
                }
                continue;
            }

            if (tab.Tag is ChannelViewerTab channelTab)
            {
                bool isActive = selected == channelTab;
                foreach (var monitor in channelTab.ExternalFileMonitors)
                {
                    monitor.SetActive(isActive, checkActiveImmediately);
                }
            }
        }
    }

    private void TabCloseButton_Click(object sender, RoutedEventArgs e)
    {
        // The event is marked handled first so the click on the close button inside the header is
        // not also handled as a click on the tab.
        e.Handled = true;
        // Only buttons whose Tag carries a DocumentTab close anything; any other sender is
        // ignored.
        if (sender is not Button button || button.Tag is not DocumentTab document)
        {
            return;
        }

        // The tab is selected before closing, so the tab being closed is the visible one.
        DocumentsTab.SelectedItem = document.Tab;
        CloseDocument(document);
    }

    private void StartNew_Click(object sender, RoutedEventArgs e) => CreateNewDocument();
    private void StartOpen_Click(object sender, RoutedEventArgs e) => OpenDocuments();
    private void StartCompare_Click(object sender, RoutedEventArgs e) => OpenComparisonSides();
    private void StartChannelViewer_Click(object sender, RoutedEventArgs e) => OpenChannelViewer();

    private void New_Click(object sender, RoutedEventArgs e) => CreateNewDocument();

    private void Open_Click(object sender, RoutedEventArgs e) => OpenDocuments();

    /// <summary>
    /// A comparison or channel viewer saves all its changed files; a document saves itself.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A tab with no Tag, or a document tab, falls through to SaveDocument.
        switch ((DocumentsTab.SelectedItem as TabItem)?.Tag)
        {
            case WorkspaceTab workspace: workspace.SaveAll?.Invoke(); break;
            default: SaveDocument(); break;
        }
    }

    /// <summary>
    /// Passing true makes SaveDocument ask for a new file name.
    /// </summary>
    private void SaveAs_Click(object sender, RoutedEventArgs e) => SaveDocument(true);

    private void Print_Click(object sender, RoutedEventArgs e) => PrintCurrentView();

    private void CloseTab_Click(object sender, RoutedEventArgs e) => CloseActiveTab();

    /// <summary>
    /// Goes through Close, so Window_Closing runs its prompts and saves as on any other close.
    /// </summary>
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void Find_Click(object sender, RoutedEventArgs e) => ShowSearch(false);

    private void Help_Click(object sender, RoutedEventArgs e) => OpenHelp();

    private void LicenseTerms_Click(object sender, RoutedEventArgs e)
    {
        // The two flags select which legal text the window shows; these handlers call it with the
        // first flag set, the second flag set, or neither.
        new LegalWindow(false, false) { Owner = this }.ShowDialog();
    }

    private void PrivacyPolicy_Click(object sender, RoutedEventArgs e)
    {
        new LegalWindow(true, false) { Owner = this }.ShowDialog();
    }

    private void ThirdPartyLicenses_Click(object sender, RoutedEventArgs e)
    {
        new LegalWindow(false, true) { Owner = this }.ShowDialog();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        // License status is refreshed after the about window closes, so any license change made
        // from that window is shown.
        new AboutWindow(GetApplicationVersion()) { Owner = this }.ShowDialog();
        UpdateLicenseStatus();
    }

    private static string GetApplicationVersion()
    {
        return typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "–";
    }

    private void Replace_Click(object sender, RoutedEventArgs e) => ShowSearch(true);

    /// <summary>
    /// Needs an active plain editor document; in comparison or channel tabs this does nothing.
    /// </summary>
    private void InvertCoordinates_Click(object sender, RoutedEventArgs e)
    {
        var document = ActiveDocument;
        if (document == null)
        {
            return;
        }

        var window = new CoordinateInversionWindow
        {
            Owner = this
        };
        if (window.ShowDialog() != true)
        {
            return;
        }

        // The service returns the new text and the number of changed values for the axes chosen in
        // the dialog.
        var result = CoordinateInversionService.Invert(document.Editor.Text, window.SelectedAxes);
        // With no changes the document is left untouched, so no empty edit is added to the undo
        // history.
        if (result.ChangedValues == 0)
        {
            FileStatusText.Text = LocalizationService.Text("Keine passenden Koordinaten gefunden");
            return;
        }

        // The caret and selection are saved before the whole text is replaced, because replacing
        // the full text moves them.
        int caret = document.Editor.CaretOffset;
        int selectionStart = document.Editor.SelectionStart;
        int selectionLength = document.Editor.SelectionLength;
        // One replace over the full length makes the inversion a single document change, which
        // undo reverts in one step.
        document.Editor.Document.Replace(0, document.Editor.Document.TextLength, result.Text);
        // The new text can be shorter, for example when minus signs are removed. If the length
        // drops from 100 to 98, a caret at 100 is set to 98.
        document.Editor.CaretOffset = Math.Min(caret, document.Editor.Document.TextLength);
        // The start is clamped to the new length, and the length to what is left after it. With
        // start 95 and length 5 in a 98-character text, the selection becomes 95 with length 3.
        document.Editor.Select(
            Math.Min(selectionStart, document.Editor.Document.TextLength),
            Math.Min(selectionLength, document.Editor.Document.TextLength - Math.Min(selectionStart, document.Editor.Document.TextLength)));
        FileStatusText.Text = $"{result.ChangedValues} {LocalizationService.Text("Koordinatenwerte invertiert")}";
        document.Editor.Focus();
    }

    private void SwapArcDirection_Click(object sender, RoutedEventArgs e)
    {
        var document = ActiveDocument;
        if (document == null)
        {
            return;
        }

        // Candidates are found before any dialog opens; if none exist, the user gets a status
        // message instead of an empty preview.
        var candidates = ArcDirectionSwapService.FindCandidates(document.Editor.Text);
        if (candidates.Count == 0)
        {
            FileStatusText.Text = LocalizationService.Text("Keine Befehle für Kreisrichtungen gefunden");
            return;
        }

        // The callback lets the preview jump to a line. It selects that whole line, puts the caret
        // at its start and scrolls it into view, so the user can see the code in context before
        // confirming.
        var window = new ArcDirectionPreviewWindow(candidates, lineNumber =>
        {
            var line = document.Editor.Document.GetLineByNumber(lineNumber);
            document.Editor.Select(line.Offset, line.Length);
            document.Editor.CaretOffset = line.Offset;
            document.Editor.ScrollToLine(lineNumber);
        })
        {
            Owner = this
        };
        // Nothing changes if the dialog is cancelled or if every candidate was unchecked.
        if (window.ShowDialog() != true || window.SelectedLineNumbers.Count == 0)
        {
            return;
        }

        // Only the lines ticked in the preview are swapped; the service returns the new text and
        // the swap count.
        var result = ArcDirectionSwapService.SwapSelected(document.Editor.Text, window.SelectedLineNumbers);
        int caret = document.Editor.CaretOffset;
        int selectionStart = document.Editor.SelectionStart;
        int selectionLength = document.Editor.SelectionLength;
        // This uses the same full-text replace and caret and selection clamping as the coordinate
        // inversion, so the whole swap is undone in one step.
        document.Editor.Document.Replace(0, document.Editor.Document.TextLength, result.Text);
        document.Editor.CaretOffset = Math.Min(caret, document.Editor.Document.TextLength);
        int safeSelectionStart = Math.Min(selectionStart, document.Editor.Document.TextLength);
        document.Editor.Select(
            safeSelectionStart,
            Math.Min(selectionLength, document.Editor.Document.TextLength - safeSelectionStart));
        FileStatusText.Text = $"{result.Count} {LocalizationService.Text("Kreisrichtungen getauscht")}";
        document.Editor.Focus();
    }

    private void TurningContour_Click(object sender, RoutedEventArgs e)
    {
        // The window opens only when a plain editor document is active, although the document
        // itself is not passed to it.
        if (ActiveDocument == null)
        {
            return;
        }

        new TurningContourWindow { Owner = this }.ShowDialog();
    }

    private void CreateEngraving_Click(object sender, RoutedEventArgs e)
    {
        var document = ActiveDocument;
        if (document == null)
        {
            return;
        }

        // The engraving window gets the settings object, and the settings are saved only after it
        // is confirmed with code.
        var window = new EngravingWindow(_settings) { Owner = this };
        // A cancelled dialog or generated code that is empty or only whitespace inserts nothing.
        if (window.ShowDialog() != true || string.IsNullOrWhiteSpace(window.GeneratedCode))
        {
            return;
        }

        SettingsService.Save(_settings);
        var editor = document.Editor;
        int selectionStart = editor.SelectionStart;
        int selectionLength = editor.SelectionLength;
        // A line break is added in front only when the insert point is in the middle of a line.
        // For example, after "X10" the code starts on a new line; at offset 0 or right after a
        // line break, nothing is added.
        string leadingLineBreak = selectionStart > 0
            && editor.Document.GetCharAt(selectionStart - 1) is not '\r' and not '\n'
                ? Environment.NewLine
                : string.Empty;
        int selectionEnd = selectionStart + selectionLength;
        // The end check works the same way: if text follows the selection on the same line, a line
        // break keeps it off the last generated line. At the end of the document nothing is added.
        string trailingLineBreak = selectionEnd < editor.Document.TextLength
            && editor.Document.GetCharAt(selectionEnd) is not '\r' and not '\n'
                ? Environment.NewLine
                : string.Empty;
        string replacement = leadingLineBreak + window.GeneratedCode + trailingLineBreak;
        // With no selection this is a plain insert at the caret; otherwise the generated code
        // replaces the selected text.
        editor.Document.Replace(selectionStart, selectionLength, replacement);
        // The caret is placed after the inserted block, including any added line break.
        editor.CaretOffset = selectionStart + replacement.Length;
        FileStatusText.Text = LocalizationService.Text("Gravurcode wurde eingefügt");
        editor.Focus();
    }

    private void FindNext_Click(object sender, RoutedEventArgs e) => FindNext();

    private void ReplaceOne_Click(object sender, RoutedEventArgs e) => ReplaceOne();

    private void ReplaceAll_Click(object sender, RoutedEventArgs e) => ReplaceAll();

    private void CloseSearch_Click(object sender, RoutedEventArgs e)
    {
        // The panel is only hidden, so the search text stays for the next time it opens. Focus
        // returns to the editor the search acted on.
        SearchPanel.Visibility = Visibility.Collapsed;
        ActiveSearchEditor?.Focus();
    }
    private void FindTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter is marked handled so the text box does not process the key further after jumping
        // to the next match.
        if (e.Key == Key.Enter)
        {
            FindNext();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape reuses the close handler but leaves the event unhandled.
            CloseSearch_Click(sender, e);
        }
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => UndoActiveView();

    private void Redo_Click(object sender, RoutedEventArgs e) => RedoActiveView();

    private void Copy_Click(object sender, RoutedEventArgs e) => CopyActiveView();

    private void Paste_Click(object sender, RoutedEventArgs e) => PasteActiveView();

    private void Cut_Click(object sender, RoutedEventArgs e) => CutActiveView();

    private void CopyActiveView()
    {
        ExecuteEditorCommand(ApplicationCommands.Copy, ActiveSearchEditor);
    }

    private void PasteActiveView()
    {
        ExecuteEditorCommand(ApplicationCommands.Paste, ActiveSearchEditor);
    }

    private void CutActiveView()
    {
        ExecuteEditorCommand(ApplicationCommands.Cut, ActiveSearchEditor);
    }

    /// <summary>
    /// The text area is both the parameter target and the command target, so AvalonEdit's own
    /// handlers do the clipboard work. Nothing happens when there is no editor or the command
    /// cannot run, for example copying with nothing selected.
    /// </summary>
    private static void ExecuteEditorCommand(RoutedCommand command, TextEditor? editor)
    {
        if (editor == null || !command.CanExecute(null, editor.TextArea))
        {
            return;
        }

        command.Execute(null, editor.TextArea);
        // Focus is returned to the editor so typing goes on there after a menu or toolbar click.
        editor.Focus();
    }

    private void UndoActiveView()
    {
        // The active plain editor comes first. Only if it has nothing to undo, or there is none,
        // is the selected comparison or channel tab asked.
        if (Editor?.CanUndo == true)
        {
            Editor.Undo();
            return;
        }

        if (!(DocumentsTab.SelectedItem is TabItem tab))
        {
            return;
        }

        // Workspace tabs expose undo through optional callbacks. A missing CanUndo callback counts
        // as nothing to undo.
        if (tab.Tag is CompareTab comparisonTab && comparisonTab.CanUndo?.Invoke() == true)
        {
            comparisonTab.Undo?.Invoke();
            return;
        }

        if (tab.Tag is ChannelViewerTab channelViewerTab && channelViewerTab.CanUndo?.Invoke() == true)
        {
            channelViewerTab.Undo?.Invoke();
        }
    }

    private void RedoActiveView()
    {
        // Uses the same order as undo: the plain editor first, then the workspace tab's optional
        // callbacks.
        if (Editor?.CanRedo == true)
        {
            Editor.Redo();
            return;
        }

        if (!(DocumentsTab.SelectedItem is TabItem tab))
        {
            return;
        }

        if (tab.Tag is CompareTab comparisonTab && comparisonTab.CanRedo?.Invoke() == true)
        {
            comparisonTab.Redo?.Invoke();
            return;
        }

        if (tab.Tag is ChannelViewerTab channelViewerTab && channelViewerTab.CanRedo?.Invoke() == true)
        {
            channelViewerTab.Redo?.Invoke();
        }
    }

    private void PrintCurrentView()
    {
        PrintJob? printJob = null;
        // A plain document prints as one column holding its full text; the null is passed as the
        // column's third argument.
        if (ActiveDocument is { } document)
        {
            printJob = new PrintJob(
                document.DisplayName,
                [
                    new PrintColumn(
                        document.DisplayName,
                        document.Editor.Text,
                        null)
                ]);
        }
        else if (DocumentsTab.SelectedItem is TabItem { Tag: CompareTab comparisonTab })
        {
            // Comparison and channel tabs build their own print jobs with their layout. A missing
            // callback, or one that returns null, leads to the message below.
            printJob = comparisonTab.CreatePrintJob?.Invoke();
        }
        else if (DocumentsTab.SelectedItem is TabItem { Tag: ChannelViewerTab channelViewerTab })
        {
            printJob = channelViewerTab.CreatePrintJob?.Invoke();
        }

        if (printJob == null)
        {
            MessageBox.Show(
                this,
                "Die aktuelle Ansicht kann nicht gedruckt werden.",
                "Drucken",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Any exception from the preview or printing is shown as an error message instead of
        // ending the app.
        try
        {
            PrintService.ShowPreview(this, printJob, _settings);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Drucken fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AddRecentFile(string fileName)
    {
        // The service updates the list inside the settings; SaveRecentItems then persists it.
        RecentItemsService.AddFile(_settings, fileName);
        SaveRecentItems();
    }

    private void AddRecentComparison(string leftPath, string rightPath)
    {
        // A comparison is stored as a left and right path pair, so the recent list can reopen both
        // sides together.
        RecentItemsService.AddComparison(_settings, leftPath, rightPath);
        SaveRecentItems();
    }


}
