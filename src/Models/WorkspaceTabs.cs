using System.Windows.Controls;

namespace NcCodeEditor.Models;

/// <summary>
/// The help page's tab; Tab is null while help is closed.
/// </summary>
public sealed class HelpTab
{
    public TabItem? Tab { get; set; }
}

/// <summary>
/// The start page's tab; Tab is null while the start page fills the window on its own.
/// </summary>
public sealed class HomeTab
{
    public TabItem? Tab { get; set; }
}
