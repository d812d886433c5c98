namespace NcCodeEditor.Models;

/// <summary>
/// A comparison of two programs. A side's path is null while the side has no file yet.
/// </summary>
public sealed class CompareTab : WorkspaceTab
{
    public string? LeftFilePath { get; set; }
    public string? RightFilePath { get; set; }
    public bool LeftDirty { get; set; }
    public bool RightDirty { get; set; }
    public override bool IsDirty => LeftDirty || RightDirty;
}
