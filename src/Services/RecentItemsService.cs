namespace NcCodeEditor.Services;

/// <summary>
/// Keeps the start page's list in EditorSettings.RecentItems, newest first and one entry per file,
/// per pair of compared files (in either order) and per set of channel-viewer files. Path1 always
/// holds the first path.
/// </summary>
internal static class RecentItemsService
{
    public static void AddFile(EditorSettings settings, string path) =>
        Add(settings, new RecentItem { Kind = "File", Path1 = path }, [path]);

    /// <summary>
    /// The pair is kept in the order given now, so a comparison reopens with its sides as last used.
    /// </summary>
    public static void AddComparison(EditorSettings settings, string leftPath, string rightPath) =>
        Add(settings, new RecentItem { Kind = "Comparison", Path1 = leftPath, Path2 = rightPath }, [leftPath, rightPath]);

    public static void AddChannelViewer(EditorSettings settings, IEnumerable<string> paths, Guid? scenarioId)
    {
        var list = paths.ToList();
        Add(settings, new RecentItem { Kind = "ChannelViewer", Path1 = list.FirstOrDefault() ?? string.Empty, Paths = list, ChannelSyncScenarioId = scenarioId }, list);
    }

    public static void Remove(EditorSettings settings, RecentItem item) => settings.RecentItems.Remove(item);

    private static void Add(EditorSettings settings, RecentItem item, IReadOnlyCollection<string> paths)
    {
        settings.RecentItems.RemoveAll(existing => existing.Kind == item.Kind
            && new HashSet<string>(PathsOf(existing), StringComparer.OrdinalIgnoreCase).SetEquals(paths));
        settings.RecentItems.Insert(0, item);
    }

    private static IEnumerable<string> PathsOf(RecentItem item) => item.Kind switch
    {
        "Comparison" => [item.Path1, item.Path2 ?? string.Empty],
        "ChannelViewer" => item.Paths ?? [item.Path1],
        _ => [item.Path1]
    };
}
