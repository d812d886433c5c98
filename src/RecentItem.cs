/*
 * A persisted recent-history entry with a kind, one or more paths, an optional scenario id and a
 * UTC timestamp.
 */
using System;
using System.Collections.Generic;

namespace NcCodeEditor;

public sealed class RecentItem
{
    public string Kind { get; set; } = "File";
    public string Path1 { get; set; } = string.Empty;
    public string? Path2 { get; set; }
    public List<string> Paths { get; set; }
    public Guid? ChannelSyncScenarioId { get; set; }
    public DateTime LastOpenedUtc { get; set; } = DateTime.UtcNow;
}
