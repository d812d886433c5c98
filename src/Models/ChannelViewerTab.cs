namespace NcCodeEditor.Models;

/// <summary>
/// One to four channels side by side. DirtyChannels holds the indexes of the channels with unsaved
/// edits.
/// </summary>
public sealed class ChannelViewerTab : WorkspaceTab
{
    public HashSet<int> DirtyChannels { get; } = [];
    public override bool IsDirty => DirtyChannels.Count > 0;
}
