/*
 * Keeps a JSON-round-tripped copy of the EditorSettings it is given and edits only that copy. The
 * constructor adds one checkbox and one shortcut box per FavoriteFunctions entry. ShowSettings
 * pushes the copy into the controls, and ReadSettings checks the controls and writes them back
 * into the copy. Import swaps in a new copy and shows it again. Export and OK both read and check
 * the boxes first, but only OK copies every property into the caller's object and sets
 * DialogResult. Scenario edits change the copy's list directly, so closing without OK drops them
 * with everything else.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using NcCodeEditor.Services;

namespace NcCodeEditor;

/// <summary>
/// Edits a working copy of the settings; OK writes it into the settings object it was given,
/// Cancel leaves that object as it was.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The editor functions that can be favourites: the names MainWindow.GetEditorFavoriteAction
    /// knows, with their label and the symbol of their button.
    /// </summary>
    internal static readonly (string Name, string Label, string Symbol)[] FavoriteFunctions =
    [
        ("InvertCoordinates", "Koordinaten invertieren", "±"),
        ("SwapArcDirection", "Kreisrichtung tauschen", "↻"),
        ("CreateEngraving", "Gravur erzeugen", "✎"),
        ("Find", "Suchen", "⌕"),
        ("Replace", "Ersetzen", "⇄"),
        ("Undo", "Rückgängig", "↶"),
        ("Redo", "Wiederholen", "↷"),
        ("Copy", "Kopieren", "⧉"),
        ("Paste", "Einfügen", "⎘"),
        ("Cut", "Ausschneiden", "✂")
    ];

    private readonly EditorSettings _settings;
    /// <summary>
    /// Holds one entry per FavoriteFunctions item, in the same order, pairing each function name
    /// with the two controls built for it. ShowSettings and ReadSettings walk this list instead of
    /// named XAML controls.
    /// </summary>
    private readonly List<(string Name, CheckBox Chosen, TextBox Shortcut)> _favorites = [];
    /// <summary>
    /// Not readonly because Import replaces it with a newly loaded settings object.
    /// </summary>
    private EditorSettings _working;

    public SettingsWindow(EditorSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        // The JSON round trip creates new lists and dictionaries as well. Edits to
        // ChannelSyncScenarios or the favourites therefore do not reach the caller's object before
        // OK.
        _working = Copy(settings);
        // ReadSettings only checks that the font text is not blank, not that the name appears in
        // this sorted list.
        FontFamilyBox.ItemsSource = Fonts.SystemFontFamilies.Select(family => family.Source).OrderBy(name => name).ToList();
        foreach (var (name, label, _) in FavoriteFunctions)
        {
            // The row index is read before the row is added. The first function therefore lands in
            // the row after any rows the grid already has, and later ones follow in
            // FavoriteFunctions order.
            var row = FavoritesGrid.RowDefinitions.Count;
            FavoritesGrid.RowDefinitions.Add(new RowDefinition());
            var chosen = new CheckBox { Content = LocalizationService.Text(label), VerticalAlignment = VerticalAlignment.Center };
            var shortcut = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
            Grid.SetRow(chosen, row);
            Grid.SetRow(shortcut, row);
            // The checkbox stays in the default column 0, and the shortcut box sits beside it in
            // column 1.
            Grid.SetColumn(shortcut, 1);
            FavoritesGrid.Children.Add(chosen);
            FavoritesGrid.Children.Add(shortcut);
            _favorites.Add((name, chosen, shortcut));
        }

        // Runs after the favourites grid is built, so the loop in ShowSettings finds a checkbox
        // and a shortcut box for every function.
        ShowSettings();
    }

    private static EditorSettings Copy(EditorSettings settings) =>
        JsonSerializer.Deserialize<EditorSettings>(JsonSerializer.Serialize(settings))!;

    private void ShowSettings()
    {
        // Only "en", in any case, selects the second item. Any other value, including null, shows
        // the first item, which relies on the item order in the XAML.
        LanguageBox.SelectedIndex = string.Equals(_working.Language, "en", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        FontFamilyBox.Text = _working.FontFamily;
        // Formats with the current culture, which is the same culture the parse in ReadSettings
        // uses. Under a German culture, for example, 10.5 shows as "10,5" and reads back as 10.5.
        FontSizeBox.Text = _working.FontSize.ToString(CultureInfo.CurrentCulture);
        WordWrapBox.IsChecked = _working.WordWrap;
        LineNumbersBox.IsChecked = _working.ShowLineNumbers;
        GCodeColorBox.Text = _working.GCodeColor;
        MCodeColorBox.Text = _working.MCodeColor;
        BlockNumberColorBox.Text = _working.BlockNumberColor;
        AxisColorBox.Text = _working.AxisColor;
        NumberColorBox.Text = _working.NumberColor;
        CommentColorBox.Text = _working.CommentColor;
        IgnoreWhitespaceBox.IsChecked = _working.IgnoreWhitespaceDifferences;
        IgnoreCommentsBox.IsChecked = _working.IgnoreCommentDifferences;
        IgnorePositiveSignsBox.IsChecked = _working.IgnorePositiveSignDifferences;
        foreach (var (name, chosen, shortcut) in _favorites)
        {
            chosen.IsChecked = _working.FavoriteEditorFunctions.Contains(name);
            // A function with no stored shortcut gets null from GetValueOrDefault, which shows as
            // an empty box.
            shortcut.Text = _working.FavoriteEditorShortcuts.GetValueOrDefault(name) ?? string.Empty;
        }

        ScenarioList.ItemsSource = _working.ChannelSyncScenarios;
        // Refresh makes the list re-read the collection. The add and remove handlers below call it
        // again so the list follows their changes.
        ScenarioList.Items.Refresh();
        ScenarioList.SelectedIndex = _working.ChannelSyncScenarios.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Reads the boxes into the working copy. A value the program would fail on later (an empty
    /// font, a font size that is not a positive number, a colour that does not parse) is refused
    /// with a message, and false is returned.
    /// </summary>
    private bool ReadSettings()
    {
        if (string.IsNullOrWhiteSpace(FontFamilyBox.Text))
            return Refuse("Bitte eine Schriftart angeben.");
        // The negated comparison also refuses NaN, which TryParse accepts from the culture's NaN
        // text. A plain fontSize <= 0 check would let NaN through, because every comparison with
        // NaN is false.
        if (!double.TryParse(FontSizeBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var fontSize) || !(fontSize > 0))
            return Refuse("Die Schriftgröße muss eine positive Zahl sein.");
        // All colours are checked before any field of the working copy is written. A refused input
        // therefore leaves the copy exactly as it was.
        foreach (var box in new[] { GCodeColorBox, MCodeColorBox, BlockNumberColorBox, AxisColorBox, NumberColorBox, CommentColorBox })
        {
            try
            {
                // The converted colour is thrown away, because the call only tests that the text
                // parses, for example "#FF0000" or "Red".
                ColorConverter.ConvertFromString(box.Text);
            }
            catch (Exception exception) when (exception is FormatException or NotSupportedException)
            {
                return Refuse($"{LocalizationService.Text("Die Farbe ist ungültig")}: {box.Text}");
            }
        }

        // The stored language code is the Tag of the chosen item. The as cast gives null when that
        // Tag is not a string.
        _working.Language = ((ComboBoxItem)LanguageBox.SelectedItem).Tag as string;
        _working.FontFamily = FontFamilyBox.Text.Trim();
        _working.FontSize = fontSize;
        _working.WordWrap = WordWrapBox.IsChecked == true;
        _working.ShowLineNumbers = LineNumbersBox.IsChecked == true;
        _working.GCodeColor = GCodeColorBox.Text.Trim();
        _working.MCodeColor = MCodeColorBox.Text.Trim();
        _working.BlockNumberColor = BlockNumberColorBox.Text.Trim();
        _working.AxisColor = AxisColorBox.Text.Trim();
        _working.NumberColor = NumberColorBox.Text.Trim();
        _working.CommentColor = CommentColorBox.Text.Trim();
        _working.IgnoreWhitespaceDifferences = IgnoreWhitespaceBox.IsChecked == true;
        _working.IgnoreCommentDifferences = IgnoreCommentsBox.IsChecked == true;
        _working.IgnorePositiveSignDifferences = IgnorePositiveSignsBox.IsChecked == true;
        // The list follows FavoriteFunctions order, not the order in which the boxes were ticked.
        _working.FavoriteEditorFunctions = _favorites.Where(item => item.Chosen.IsChecked == true).Select(item => item.Name).ToList();
        // A shortcut is kept for a function even when that function is not ticked, and blank boxes
        // are left out. The names in FavoriteFunctions are all different, so ToDictionary meets no
        // duplicate key.
        _working.FavoriteEditorShortcuts = _favorites.Where(item => !string.IsNullOrWhiteSpace(item.Shortcut.Text))
            .ToDictionary(item => item.Name, item => item.Shortcut.Text.Trim());
        return true;
    }

    private bool Refuse(string message)
    {
        // Always returns false, so the checks above can end with return Refuse(...). Exception
        // messages from Export and Import also pass through LocalizationService.Text here.
        MessageBox.Show(this, LocalizationService.Text(message), LocalizationService.Text("Einstellungen"), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void AddScenario_Click(object sender, RoutedEventArgs e)
    {
        var scenario = new ChannelSyncScenario { Name = LocalizationService.Text("Neue Konfiguration") };
        // The scenario goes into the working copy only; the caller's settings see it after OK.
        _working.ChannelSyncScenarios.Add(scenario);
        // The list is refreshed before the new item is selected, so the item is already part of
        // the list when it is selected.
        ScenarioList.Items.Refresh();
        ScenarioList.SelectedItem = scenario;
    }

    private void RemoveScenario_Click(object sender, RoutedEventArgs e)
    {
        if (ScenarioList.SelectedItem is not ChannelSyncScenario scenario) return;
        _working.ChannelSyncScenarios.Remove(scenario);
        ScenarioList.Items.Refresh();
        // After a removal the first remaining scenario is selected, not the neighbour of the
        // removed one. An empty list clears the selection.
        ScenarioList.SelectedIndex = _working.ChannelSyncScenarios.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Redraws the list so that a name edited in the box appears in the list once the box loses
    /// focus.
    /// </summary>
    private void ScenarioName_LostFocus(object sender, RoutedEventArgs e) => ScenarioList.Items.Refresh();

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // The export writes the values currently in the boxes. An invalid box stops the export
        // before the file dialog opens.
        if (!ReadSettings()) return;
        var dialog = new SaveFileDialog { Title = LocalizationService.Text("Einstellungen exportieren"), Filter = "JSON|*.json", FileName = "NcCodeEditor-Einstellungen.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            SettingsService.Export(_working, dialog.FileName);
        }
        catch (Exception exception)
        {
            // An export error shows a warning and keeps the window open with its edits.
            Refuse(exception.Message);
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = LocalizationService.Text("Einstellungen importieren"), Filter = "JSON|*.json|Alle Dateien|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The imported settings replace the working copy completely. Edits in the boxes that
            // were never read are lost, and the caller's settings stay as they were until OK.
            _working = SettingsService.Import(dialog.FileName);
            ShowSettings();
        }
        catch (Exception exception)
        {
            Refuse(exception.Message);
        }
    }

    /// <summary>
    /// Every property of the working copy goes into the given settings, so imported settings the
    /// window does not show (engraving values, the recent list …) are taken over too.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!ReadSettings()) return;
        // Values are assigned by reference, so the caller's object takes over the working copy's
        // own lists and dictionaries.
        foreach (var property in typeof(EditorSettings).GetProperties())
            property.SetValue(_settings, property.GetValue(_working));
        // Setting DialogResult closes the dialog when it was opened with ShowDialog, which then
        // returns true.
        DialogResult = true;
    }
}
