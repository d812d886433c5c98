/*
 * Asks which of X, Y and Z to invert. On Apply, it exposes the ticked axes as upper-case
 * characters in SelectedAxes and returns a true dialog result.
 */
using System.Collections.Generic;
using System.Windows;
using NcCodeEditor.Services;

namespace NcCodeEditor;

public partial class CoordinateInversionWindow : Window
{
    public IReadOnlySet<char> SelectedAxes { get; private set; } = new HashSet<char>();

    public CoordinateInversionWindow()
    {
        InitializeComponent();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        var axes = new HashSet<char>();
        if (XBox.IsChecked == true) axes.Add('X');
        if (YBox.IsChecked == true) axes.Add('Y');
        if (ZBox.IsChecked == true) axes.Add('Z');

        // With nothing ticked, a message is shown and the dialog stays open, so a true result
        // always comes with at least one axis.
        if (axes.Count == 0)
        {
            MessageBox.Show(
                this,
                LocalizationService.Text("Bitte mindestens eine Koordinate auswählen."),
                LocalizationService.Text("Koordinaten invertieren"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        SelectedAxes = axes;
        DialogResult = true;
    }
}
