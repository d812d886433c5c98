using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using NcCodeEditor.Services;

namespace NcCodeEditor.Models;

/// <summary>
/// What a comparison and a channel viewer have in common: their editors, their file monitors and
/// the callbacks the window's menu and close prompts use, set once the tab is built.
/// </summary>
public abstract class WorkspaceTab
{
    public string DisplayName { get; set; } = string.Empty;
    public TabItem? Tab { get; set; }
    public IReadOnlyList<TextEditor> Editors { get; set; } = [];
    public TextEditor? LastActiveEditor { get; set; }
    public abstract bool IsDirty { get; }
    internal List<ExternalFileMonitor> ExternalFileMonitors { get; } = [];
    public Func<bool>? SaveAll { get; set; }
    public Action? RefreshDisplay { get; set; }
    public Func<bool>? CanUndo { get; set; }
    public Func<bool>? CanRedo { get; set; }
    public Action? Undo { get; set; }
    public Action? Redo { get; set; }
    internal Func<PrintJob>? CreatePrintJob { get; set; }
}
