using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using NcCodeEditor.Services;

namespace NcCodeEditor.Models;

/// <summary>
/// A comparison of two programs. A side's path is null while the side has no file yet. The
/// callbacks are set by the comparison once it is built.
/// </summary>
public sealed class CompareTab
{
    public string DisplayName { get; set; } = string.Empty;
    public string? LeftFilePath { get; set; }
    public string? RightFilePath { get; set; }
    public TabItem? Tab { get; set; }
    public IReadOnlyList<TextEditor> Editors { get; set; } = [];
    public TextEditor? LastActiveEditor { get; set; }
    public bool LeftDirty { get; set; }
    public bool RightDirty { get; set; }
    public bool IsDirty => LeftDirty || RightDirty;
    internal List<ExternalFileMonitor> ExternalFileMonitors { get; } = [];
    public Func<bool>? SaveAll { get; set; }
    public Action? RefreshDisplay { get; set; }
    public Func<bool>? CanUndo { get; set; }
    public Func<bool>? CanRedo { get; set; }
    public Action? Undo { get; set; }
    public Action? Redo { get; set; }
    internal Func<PrintJob>? CreatePrintJob { get; set; }
}
