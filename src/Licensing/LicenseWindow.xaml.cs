/*
 * Dialog that shows the license state reported by LicenseManager. It lets the user copy the
 * request key, open the shop page, and activate a key that is typed in or read from a file. After
 * each successful activation or deletion, RefreshStatus re-evaluates the state and updates the
 * status text, the close button label and the status icon. DialogResult tells the caller whether
 * the program may continue. Removing the stored license is offered only while a debugger is
 * attached. All user-facing text is German.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace NcCodeEditor.Licensing;

public partial class LicenseWindow : Window
{
    private const string LicenseShopUrl = "https://www.shop.example";
    /// <summary>
    /// When true, closing the dialog while unlicensed returns false instead of true.
    /// </summary>
    private readonly bool _activationRequired;

    public LicenseWindow(bool activationRequired)
    {
        InitializeComponent();
        _activationRequired = activationRequired;
        // The delete button is visible only with a debugger attached. The click handler checks
        // this again.
        DeleteLicenseButton.Visibility = System.Diagnostics.Debugger.IsAttached ? Visibility.Visible : Visibility.Collapsed;
        RequestKeyBox.Text = LicenseManager.GetRequestKey();
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        var evaluation = LicenseManager.Evaluate();
        // Any state other than Licensed or Trial shows the expired message.
        StatusText.Text = evaluation.State switch
        {
            LicenseState.Licensed => "NCEdit ist auf diesem PC dauerhaft aktiviert.",
            LicenseState.Trial => $"Testmodus – noch {evaluation.TrialDaysRemaining} Tag(e) verfügbar.",
            _ => "Der 10-tägige Testzeitraum ist abgelaufen. Eine Aktivierung ist erforderlich."
        };
        // In the expired state the button gets an exit label instead of a close label.
        CloseButton.Content = evaluation.State == LicenseState.Expired ? "Beenden" : "Schließen";
        // The icon is shown green only when licensed and hidden otherwise. ShowError can later
        // show it as a red cross.
        if (evaluation.State == LicenseState.Licensed)
            ShowLicenseStatusIcon(true);
        else
            LicenseStatusIcon.Visibility = Visibility.Collapsed;
    }

    private void CopyRequestKey_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(RequestKeyBox.Text);
        MessageText.Foreground = new SolidColorBrush(Color.FromRgb(79, 138, 91));
        MessageText.Text = "Anfrage-Key wurde kopiert.";
    }

    private void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the address in the default handler. A failure is
            // shown in the message area instead of propagating.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LicenseShopUrl)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowError("Die Kaufseite konnte nicht geöffnet werden: " + ex.Message);
        }
    }

    private void Activate_Click(object sender, RoutedEventArgs e) => ActivateLicense(LicenseKeyBox.Text);

    private void ImportLicense_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Lizenzdatei auswählen",
            Filter = "Textdateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*",
            DefaultExt = ".txt",
            CheckFileExists = true,
            Multiselect = false
        };

        // Cancelling the dialog returns false or null, and nothing changes.
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // Surrounding whitespace is trimmed. The key is then put into the key box, so the
            // activated text is visible, and passed on exactly as if it had been typed.
            var licenseKey = System.IO.File.ReadAllText(dialog.FileName).Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                ShowError("Die ausgewählte Lizenzdatei ist leer.");
                return;
            }

            LicenseKeyBox.Text = licenseKey;
            ActivateLicense(licenseKey);
        }
        catch (Exception ex)
        {
            ShowError("Die Lizenzdatei konnte nicht gelesen werden: " + ex.Message);
        }
    }

    private void ActivateLicense(string licenseKey)
    {
        // On failure the message from LicenseManager is shown and the dialog stays open.
        if (!LicenseManager.Activate(licenseKey, out var error))
        {
            ShowError(error);
            return;
        }

        MessageText.Foreground = new SolidColorBrush(Color.FromRgb(79, 138, 91));
        MessageText.Text = "Lizenz erfolgreich aktiviert.";
        RefreshStatus();
        // Setting DialogResult closes the modal dialog with true right after a successful
        // activation.
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        MessageText.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
        MessageText.Text = message;
        // Every error also shows the red cross icon, even if the program is licensed.
        ShowLicenseStatusIcon(false);
    }

    private void ShowLicenseStatusIcon(bool isValid)
    {
        LicenseStatusIcon.Background = new SolidColorBrush(isValid
            ? Color.FromRgb(79, 138, 91)
            : Color.FromRgb(198, 40, 40));
        LicenseStatusIconText.Text = isValid ? "✓" : "×";
        LicenseStatusIcon.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Reads LicenseManager.Current instead of re-evaluating. When activation is not required,
        // closing always returns true.
        if (_activationRequired && LicenseManager.Current.State != LicenseState.Licensed)
        {
            DialogResult = false;
            return;
        }
        DialogResult = true;
    }

    private void DeleteLicense_Click(object sender, RoutedEventArgs e)
    {
        if (!System.Diagnostics.Debugger.IsAttached)
        {
            MessageText.Text = "Diese Funktion ist nur mit angeschlossenem Debugger verfügbar.";
            return;
        }

        if (!LicenseManager.DeleteInstalledLicense(out var error))
        {
            // A deletion error is shown in whatever color the message text last had.
            MessageText.Text = error;
            return;
        }

        MessageText.Foreground = new SolidColorBrush(Color.FromRgb(79, 138, 91));
        MessageText.Text = "Die gespeicherte Lizenz wurde gelöscht.";
        // Clears the entered key and refreshes, so the status reflects that the stored license is
        // gone.
        LicenseKeyBox.Clear();
        RefreshStatus();
    }
}
