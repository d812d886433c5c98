using System.Windows;

namespace NcCodeEditor.Services;

/// <summary>
/// Keeps the main window's normal bounds and maximized state in EditorSettings.
/// </summary>
internal static class WindowPlacementService
{
    /// <summary>
    /// The stored bounds are used only while at least 100 × 50 of them still lie on the screens, so
    /// a window last shown on a monitor that is gone opens at the default place.
    /// </summary>
    public static void Restore(Window window, EditorSettings settings)
    {
        if (settings is { WindowLeft: { } left, WindowTop: { } top, WindowWidth: > 0 and { } width, WindowHeight: > 0 and { } height })
        {
            var bounds = new Rect(left, top, width, height);
            var screens = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            var visible = Rect.Intersect(bounds, screens);
            if (!visible.IsEmpty && visible.Width >= 100 && visible.Height >= 50)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                (window.Left, window.Top, window.Width, window.Height) = (left, top, width, height);
            }
        }

        if (settings.WindowMaximized)
            window.WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// A maximized or minimized window stores the bounds it returns to.
    /// </summary>
    public static void Capture(Window window, EditorSettings settings)
    {
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : window.RestoreBounds;
        if (!bounds.IsEmpty)
        {
            settings.WindowLeft = bounds.Left;
            settings.WindowTop = bounds.Top;
            settings.WindowWidth = bounds.Width;
            settings.WindowHeight = bounds.Height;
        }

        settings.WindowMaximized = window.WindowState == WindowState.Maximized;
    }
}
