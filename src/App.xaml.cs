/*
 * Starts the application as a single instance. A second launch forwards its arguments to the first
 * and shuts down, showing a warning only if forwarding failed. The primary instance initializes
 * localization and registers a class-wide Loaded handler that translates each FrameworkElement. It
 * forces activation when the license is Expired and then opens the main window. Its own arguments
 * and those forwarded from later launches are parsed into open or compare requests. Forwarded
 * arguments that arrive before the main window exists are queued and replayed once it is shown.
 */
using System.Collections.Generic;
using System.Windows;
using NcCodeEditor.Licensing;
using NcCodeEditor.Services;

namespace NcCodeEditor;

public partial class App : Application
{
    /// <summary>
    /// Only touched on the dispatcher thread: ReceiveForwardedArguments posts there before adding,
    /// and OnStartup drains the list there.
    /// </summary>
    private readonly List<string[]> _pendingArguments = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var startedAsPrimaryInstance =
            SingleInstanceService.StartOrForward(e.Args, ReceiveForwardedArguments);

        if (!startedAsPrimaryInstance)
        {
            if (SingleInstanceService.ForwardingError is not null)
            {
                MessageBox.Show(
                    SingleInstanceService.ForwardingError,
                    "NCEdit",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            Shutdown();
            return;
        }

        // Localization must be initialized before the Loaded handler below runs, because that
        // handler translates each element as it loads.
        LocalizationService.Initialize(SettingsService.Load().Language);
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is FrameworkElement element)
                    LocalizationService.TranslateElement(element);
            }));

        var evaluation = LicenseManager.Evaluate();
        if (evaluation.State == LicenseState.Expired)
        {
            // Pflichtaktivierung mit vergangenem Trial-Datum.
            var window = new LicenseWindow(activationRequired: true);
            // Cancelling the dialog, or closing it without reaching Licensed, ends the app before
            // any main window exists.
            if (window.ShowDialog() != true || LicenseManager.Current.State != LicenseState.Licensed)
            {
                Shutdown();
                return;
            }
        }

        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        // Until now a closed dialog (the licence window) must not end the app; from here on,
        // closing the main window does.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
        ProcessStartupArguments(mainWindow, e.Args);
        // The instance's own arguments are handled before queued forwarded ones. Arguments
        // forwarded after MainWindow is set go straight to the window instead of into this list.
        foreach (var arguments in _pendingArguments)
            ProcessStartupArguments(mainWindow, arguments);
        _pendingArguments.Clear();

        // A plain launch with no arguments is not forced to the foreground.
        if (e.Args.Length > 0)
            WindowActivationService.BringToForeground(mainWindow);

        if (evaluation.State == LicenseState.Trial)
        {
            MessageBox.Show(
                mainWindow,
                "NCEdit läuft im Testmodus.\n\n" +
                $"Verbleibende Testzeit: {evaluation.TrialDaysRemaining} Tag(e).\n\n" +
                "Über das Schlüssel-Symbol im Hauptmenü kann die Software aktiviert werden.",
                "NCEdit – Testversion",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SingleInstanceService.Stop();
        base.OnExit(e);
    }

    private void ReceiveForwardedArguments(string[] arguments)
    {
        // BeginInvoke runs the handler later on the UI thread, whatever thread raised it. While
        // the license dialog's modal loop is pumping, that can happen before the main window
        // exists.
        Dispatcher.BeginInvoke(() =>
        {
            // This is a type test rather than a null test because WPF assigns the first window
            // created to MainWindow, and that window can be the license window.
            if (MainWindow is not MainWindow mainWindow)
            {
                _pendingArguments.Add(arguments);
                return;
            }

            ProcessStartupArguments(mainWindow, arguments);
            WindowActivationService.BringToForeground(mainWindow);
        });
    }

    private static void ProcessStartupArguments(MainWindow mainWindow, string[] arguments)
    {
        var command = StartupCommandParser.Parse(arguments);
        if (command.Error is not null)
        {
            MessageBox.Show(mainWindow, command.Error, "NCEdit – Startargumente", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Any kind other than Compare is passed to OpenFiles.
        if (command.Kind == StartupCommandKind.Compare)
            mainWindow.OpenComparisonFiles(command.Files);
        else
            mainWindow.OpenFiles(command.Files);
    }
}
