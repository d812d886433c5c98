using System.Windows;

namespace NcCodeEditor.Services;

internal static class WindowActivationService
{
    /// <summary>
    /// Restores a minimized window and brings it in front of other windows. Toggling Topmost lifts
    /// the window even when another process holds the foreground.
    /// </summary>
    public static void BringToForeground(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }
}
