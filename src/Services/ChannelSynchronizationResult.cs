/*
 * Carries per-channel texts, their highlighted line sets and the synchronized marker count.
 */
namespace NcCodeEditor.Services;

internal sealed record ChannelSynchronizationResult(
    IReadOnlyList<string> Texts,
    IReadOnlyList<IReadOnlySet<int>> HighlightedLines,
    int SynchronizedMarkerCount);
