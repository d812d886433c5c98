/*
 * A dialog that turns typed engraving parameters and text into G-code for the Heidenhain or ISO
 * dialect, shows it as a live preview, and lets the user copy it or accept it. The constructor
 * fills the inputs from the shared EditorSettings, and each input change rebuilds the code through
 * RefreshPreview. Accepting writes the current inputs back into that same settings object and
 * closes with DialogResult true, so the caller reads GeneratedCode afterwards.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Windows;
using NcCodeEditor.Services;

namespace NcCodeEditor;

public partial class EngravingWindow : Window
{
    /// <summary>
    /// Stays false while the constructor fills the boxes, so any Input_Changed raised then does not
    /// build a preview from half-filled fields.
    /// </summary>
    private bool _ready;
    private readonly EditorSettings _settings;
    public string GeneratedCode { get; private set; } = string.Empty;

    public EngravingWindow(EditorSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        HeidenhainBox.IsChecked = string.Equals(settings.EngravingDialect, "Heidenhain", StringComparison.OrdinalIgnoreCase);
        // Exactly one dialect starts selected, and any stored dialect other than Heidenhain falls
        // back to ISO.
        IsoBox.IsChecked = HeidenhainBox.IsChecked != true;
        StartZBox.Text = FormatSetting(settings.EngravingStartZ);
        CenterXBox.Text = FormatSetting(settings.EngravingCenterX);
        CenterYBox.Text = FormatSetting(settings.EngravingCenterY);
        DepthZBox.Text = FormatSetting(settings.EngravingDepthZ);
        FontHeightBox.Text = FormatSetting(settings.EngravingFontHeight);
        PlungeFeedBox.Text = FormatSetting(settings.EngravingPlungeFeed);
        EngravingFeedBox.Text = FormatSetting(settings.EngravingFeed);
        EngravingTextBox.Text = settings.EngravingText;
        _ready = true;
        RefreshPreview();
    }

    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        if (_ready) RefreshPreview();
    }

    /// <summary>
    /// Clears the output and disables both buttons unless every number parses and the text is not
    /// blank. Font height and both feeds must be above zero, while start Z, centre and depth may be
    /// zero or negative.
    /// </summary>
    private void RefreshPreview()
    {
        if (!TryNumber(StartZBox.Text, out double start) ||
            !TryNumber(CenterXBox.Text, out double centerX) ||
            !TryNumber(CenterYBox.Text, out double centerY) ||
            !TryNumber(DepthZBox.Text, out double depth) ||
            !TryNumber(FontHeightBox.Text, out double height) ||
            !TryNumber(PlungeFeedBox.Text, out double plunge) ||
            !TryNumber(EngravingFeedBox.Text, out double feed) ||
            height <= 0 ||
            plunge <= 0 ||
            feed <= 0 ||
            string.IsNullOrWhiteSpace(EngravingTextBox.Text))
        {
            GeneratedCode = string.Empty;
            PreviewBox.Text = string.Empty;
            InsertButton.IsEnabled = false;
            CopyButton.IsEnabled = false;
            ValidationText.Text = LocalizationService.Text("Bitte alle Werte und einen Gravurtext eingeben.");
            return;
        }

        GeneratedCode = EngravingGCodeService.Generate(start, centerX, centerY, depth, height, plunge, feed, EngravingTextBox.Text, HeidenhainBox.IsChecked == true ? EngravingDialect.Heidenhain : EngravingDialect.Iso);
        PreviewBox.Text = GeneratedCode;
        InsertButton.IsEnabled = true;
        CopyButton.IsEnabled = true;
        ValidationText.Text = LocalizationService.Text("G-Code ist bereit.");
    }

    /// <summary>
    /// Tries the user's culture first, then invariant. Under a comma-decimal culture "1,5" parses
    /// directly, and "1.5" fails there and parses as 1.5 on the fallback. If both fail, value ends
    /// as 0.
    /// </summary>
    private static bool TryNumber(string text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
               double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Rounds to at most three decimals without trailing zeros, so 1.23456 shows as "1.235" and 2.0
    /// as "2".
    /// </summary>
    private static string FormatSetting(double value) => value.ToString("0.###", CultureInfo.CurrentCulture);

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        // A non-empty GeneratedCode means the last refresh parsed every box, so the unchecked
        // parses below give the same values.
        if (string.IsNullOrEmpty(GeneratedCode)) return;
        TryNumber(StartZBox.Text, out double start);
        TryNumber(CenterXBox.Text, out double centerX);
        TryNumber(CenterYBox.Text, out double centerY);
        TryNumber(DepthZBox.Text, out double depth);
        TryNumber(FontHeightBox.Text, out double height);
        TryNumber(PlungeFeedBox.Text, out double plunge);
        TryNumber(EngravingFeedBox.Text, out double feed);

        _settings.EngravingDialect = HeidenhainBox.IsChecked == true ? "Heidenhain" : "Iso";
        _settings.EngravingStartZ = start;
        _settings.EngravingCenterX = centerX;
        _settings.EngravingCenterY = centerY;
        _settings.EngravingDepthZ = depth;
        _settings.EngravingFontHeight = height;
        _settings.EngravingPlungeFeed = plunge;
        _settings.EngravingFeed = feed;
        _settings.EngravingText = EngravingTextBox.Text;
        DialogResult = true;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(GeneratedCode)) return;
        try
        {
            // Clipboard.SetText can throw while another process holds the clipboard, so a failure
            // becomes a status message.
            Clipboard.SetText(GeneratedCode);
            ValidationText.Text = LocalizationService.Text("G-Code wurde in die Zwischenablage kopiert.");
        }
        catch
        {
            ValidationText.Text = LocalizationService.Text("Zwischenablage ist momentan nicht verfügbar.");
        }
    }
}
