/*
 * Shows an about dialog with the version text passed in, a license status line, a button that
 * opens the vendor website through the shell and a close button. The status is re-evaluated when
 * the dialog opens and again after the license dialog closes.
 */
using System.Diagnostics;
using System.Windows;
using NcCodeEditor.Licensing;
using NcCodeEditor.Services;

namespace NcCodeEditor;

public partial class AboutWindow : Window
{
    private const string WebsiteUrl = "https://www.vendor.example";

    public AboutWindow(string version)
    {
        InitializeComponent();
        VersionText.Text = LocalizationService.Text("Version") + " " + version;
        RefreshLicenseStatus();
    }

    private void RefreshLicenseStatus()
    {
        // Only the Licensed state counts as valid. Any other state, such as Trial or Expired, gets
        // the negative text and the second color.
        var valid = LicenseManager.Evaluate().State == LicenseState.Licensed;
        LicenseStatusText.Text = valid ? "✓ Gültige Lizenz" : "Keine gültige Lizenz";
        LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(valid
            ? System.Windows.Media.Color.FromRgb(79, 138, 91)
            : System.Windows.Media.Color.FromRgb(198, 40, 40));
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the license window closes, so the refresh on the next line sees
        // any activation made there.
        new LicenseWindow(activationRequired: false) { Owner = this }.ShowDialog();
        RefreshLicenseStatus();
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute = true hands the address to the system's default handler. Without
            // it, Process.Start would try to run the string as an executable.
            Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(this,
                LocalizationService.Text("Die Webseite konnte nicht geöffnet werden") + ": " + exception.Message,
                LocalizationService.Text("Über NCEdit"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
