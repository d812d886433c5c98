using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using NcCodeEditor.Services;

namespace NcCodeEditor.Models;

/// <summary>
/// One program in a plain editor tab. FilePath is null until a new program is first saved.
/// </summary>
public sealed class DocumentTab
{
    public DocumentTab(string? filePath, string displayName, EditorSettings settings)
    {
        FilePath = filePath;
        DisplayName = displayName;
        Highlighter = new NcHighlightingTransformer(settings);
    }

    public string? FilePath { get; set; }
    public string DisplayName { get; set; }
    public NcHighlightingTransformer Highlighter { get; }
    public TextEditor Editor { get; set; } = null!;
    public TabItem? Tab { get; set; }
    public TextBlock? EditorTitle { get; set; }
    public TextBlock? EditorPath { get; set; }
    internal ExternalFileMonitor? ExternalFileMonitor { get; set; }
    public bool IsDirty { get; set; }

    /// <summary>
    /// True while the program sets the editor text itself, so the change does not count as an edit.
    /// </summary>
    public bool Loading { get; set; }
}
