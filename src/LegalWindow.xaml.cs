/*
 * A window that shows the license, privacy and third-party texts in tabs and can open the online
 * privacy page. The constructor arguments choose which tab opens first.
 */
using NcCodeEditor.Services;

namespace NcCodeEditor;

using System.Diagnostics;
using System.Windows;

public partial class LegalWindow : Window
{
    private const string PrivacyUrl = "https://www.rentatia.example/datenschutz/";

    public LegalWindow(bool showPrivacy, bool showThirdParty = false)
    {
        InitializeComponent();
        LicenseText.Text = LegalDocumentService.LoadLicenseAgreement();
        PrivacyText.Text = LegalDocumentService.LoadPrivacyPolicy();
        ThirdPartyText.Text = LegalDocumentService.LoadThirdPartyNotices();
        // Third-party notices take precedence over privacy, which takes precedence over the
        // license tab.
        LegalTabs.SelectedIndex = showThirdParty ? 2 : (showPrivacy ? 1 : 0);
    }

    private void OpenPrivacyWebsite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the system open the address in the default browser. Any failure
            // is shown in a message box.
            Process.Start(new ProcessStartInfo(PrivacyUrl) { UseShellExecute = true });
        }
        catch (System.Exception exception)
        {
            MessageBox.Show(this, exception.Message, LocalizationService.Text("Datenschutz"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
