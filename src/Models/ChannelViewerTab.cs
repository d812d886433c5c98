using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using NcCodeEditor.Services;

namespace NcCodeEditor.Models;

/// <summary>
/// One to four channels side by side. DirtyChannels holds the indexes of the channels with unsaved
/// edits. The callbacks are set by the viewer once it is built.
/// </summary>
public sealed class ChannelViewerTab
{
    public string DisplayName { get; set; } = string.Empty;
    public TabItem? Tab { get; set; }
    public IReadOnlyList<TextEditor> Editors { get; set; } = [];
    public TextEditor? LastActiveEditor { get; set; }
    public HashSet<int> DirtyChannels { get; } = [];
    public bool IsDirty => DirtyChannels.Count > 0;
    internal List<ExternalFileMonitor> ExternalFileMonitors { get; } = [];
    public Func<bool>? SaveAll { get; set; }
    public Action? RefreshDisplay { get; set; }
    public Func<bool>? CanUndo { get; set; }
    public Func<bool>? CanRedo { get; set; }
    public Action? Undo { get; set; }
    public Action? Redo { get; set; }
    internal Func<PrintJob>? CreatePrintJob { get; set; }
}
